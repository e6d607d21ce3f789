/*
 * Raised when a path given as a folder names a model. It is one of several
 * DataStorageAdminLockInvalidPathException subclasses, so callers can catch this specific case or
 * the shared invalid-path base. Every constructor just forwards to that base.
 */
using System;
using System.Runtime.Serialization;

namespace DataStorageLocks.Exceptions
{
    /// <summary>
    /// Exceptions thrown when a path given as a folder refers to a model.
    /// </summary>
    public class DataStorageAdminLockFolderIsModelException : DataStorageAdminLockInvalidPathException
    {
        /// <summary>
        /// The lock level, the path and the message pass unchanged to the base together with the
        /// inner exception.
        /// </summary>
        public DataStorageAdminLockFolderIsModelException(AdminLockLevels lockLevel,
                                                          string          lockPath,
                                                          string          errMsg,
                                                          Exception       innerException) : base(lockLevel, lockPath, errMsg, innerException) {}

        /// <summary>
        /// Identical to the four-argument form except that the inner exception is null.
        /// </summary>
        public DataStorageAdminLockFolderIsModelException(AdminLockLevels lockLevel,
                                                          string          lockPath,
                                                          string          errMsg) : this(lockLevel, lockPath, errMsg, null) {}

        /// <summary>
        /// The parameterless and message-only forms carry no lock level or path.
        /// </summary>
        public DataStorageAdminLockFolderIsModelException() : base() { }

        public DataStorageAdminLockFolderIsModelException(string message) : base(message) { }

        public DataStorageAdminLockFolderIsModelException(string message, 
                                                          Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Used when the exception is rebuilt from serialized data, and it defers entirely to the
        /// base.
        /// </summary>
        protected DataStorageAdminLockFolderIsModelException(SerializationInfo info,
                                                             StreamingContext  context) : base(info, context) { }
    }
}
