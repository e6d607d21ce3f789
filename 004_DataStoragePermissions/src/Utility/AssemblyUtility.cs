/*
 * Finds the directory on disk that holds the running assembly, using the assembly's code base.
 */
using System;
using System.IO;
using System.Reflection;

namespace DataStorage.Permissions.Utility
{
    /// <summary>
    /// Assembly related helpers.
    /// </summary>
    internal class AssemblyUtility
    {
        /// <summary>
        /// Directory containing the executing assembly.
        /// </summary>
        public static string AssemblyDirectory
        {
            get
            {
                string codeBase = Assembly.GetExecutingAssembly().CodeBase;
                UriBuilder uriBuilder = new UriBuilder(codeBase);
                string assemblyPath = Uri.UnescapeDataString(uriBuilder.Path);
                return Path.GetDirectoryName(assemblyPath);
            }
        }
    }
}
