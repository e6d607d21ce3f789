using System;
using System.Text;

namespace DataStorage.Permissions
{
   /// <summary>
    /// Open permission source options.
    /// OpenOrCreate: If a permission source does not exist with the sourcePath, it will try to create a new source file if
    ///                       the source option is 'OpenOrCreate'   
    /// Open: Will assert if sourcePath is non-existent permission source 
    /// CreateNew: will assert if a source already exists in sourcePath  
    /// </summary>
    public enum SourceOption
    {
        /// <summary>
        /// OpenOrCreate is 0, so default(SourceOption) and an unset field both mean OpenOrCreate.
        /// The order fixes Open as 1 and CreateNew as 2, and inserting a member shifts later values
        /// for any code that stores or compares them as integers.
        /// </summary>
        OpenOrCreate = 0,
        Open,
        /// <summary>
        /// The cleanup helpers in PermissionSourceUtility open existing stores with this option to
        /// empty them.
        /// </summary>
        CreateNew
    }

    /// <summary>
    /// Permission source interface
    /// </summary>
    public interface IPermissionSource
    {
        /// <summary>
        /// Open a permission source for reading and writing.
        /// </summary>
        /// <param name="sourcePath"> Source file or path. </param>
        /// <param name="sourceOption"> Open permission source options. </param>
        /// <param name="bReadOnly"> Read only source </param>
        void openPermissionSource(string sourcePath, SourceOption sourceOption, bool bReadOnly);

        /// <summary>
        /// Close the permission source.
        /// </summary>
        void closePermissionSource();        

        /// <summary>
        /// Property which tells if the file is opened.
        /// </summary>
        bool IsOpened { get; }

        /// <summary>
        /// Query property whether the permission source is read only
        /// </summary>
        bool IsReadOnly { get; }

        /// <summary>
        /// Property, get the permission source path
        /// </summary>
        string SourcePath { get; }

        /// <summary>
        /// The encoding used by the Wide Char text read and written in the permission source.
        /// </summary>
        System.Text.Encoding Encoding { get; }

        /// <summary>
        /// Query whether the permission source contains nothing.
        /// </summary>
        /// <returns> true if the permission source is empty, else false</returns>
        bool IsEmpty { get; }
    }
}
