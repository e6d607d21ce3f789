/*
 * Raised when a path given as a folder lies inside a model. As a
 * DataStorageAdminLockInvalidPathException subclass, it sits beside the folder-is-model,
 * model-is-folder and path-not-exist cases, so one catch of that base covers all four. Its
 * constructors only defer to the base.
 */
using System;
using System.Runtime.Serialization;

namespace DataStorageLocks.Exceptions
{
    /// <summary>
    /// Exceptions thrown when a path given as a folder refers to a sub folder of a model.
    /// </summary>
    public class DataStorageAdminLockFolderIsModelSubFolderException : DataStorageAdminLockInvalidPathException
    {
        /// <summary>
        /// The level and path travel to the base with the message and inner exception, and nothing
        /// is stored here.
        /// </summary>
        public DataStorageAdminLockFolderIsModelSubFolderException(AdminLockLevels lockLevel,
                                                                   string          lockPath,
                                                                   string          errMsg,
                                                                   Exception       innerException) : base(lockLevel, lockPath, errMsg, innerException) {}

        /// <summary>
        /// Calls the four-argument form with a null inner exception.
        /// </summary>
        public DataStorageAdminLockFolderIsModelSubFolderException(AdminLockLevels lockLevel,
                                                                   string          lockPath,
                                                                   string          errMsg) : this(lockLevel, lockPath, errMsg, null) {}

        /// <summary>
        /// No lock level or path is available to a catcher when this or the message-only forms are
        /// used.
        /// </summary>
        public DataStorageAdminLockFolderIsModelSubFolderException() : base() { }

        public DataStorageAdminLockFolderIsModelSubFolderException(string message) : base(message) { }

        public DataStorageAdminLockFolderIsModelSubFolderException(string message, 
                                                                   Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Hands the serialization info and context to the base when an instance is rebuilt.
        /// </summary>
        protected DataStorageAdminLockFolderIsModelSubFolderException(SerializationInfo info,
                                                                      StreamingContext  context) : base(info, context) { }
    }
}
