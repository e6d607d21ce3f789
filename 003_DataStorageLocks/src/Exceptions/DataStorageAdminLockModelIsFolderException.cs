/*
 * Raised when a path given as a model turns out to be a folder. It mirrors the folder-is-model
 * case in the opposite direction and shares its base, DataStorageAdminLockInvalidPathException,
 * which receives every argument unchanged.
 */
using System;
using System.Runtime.Serialization;

namespace DataStorageLocks.Exceptions
{
    /// <summary>
    /// Exceptions thrown when a path given as a model refers to a folder.
    /// </summary>
    public class DataStorageAdminLockModelIsFolderException : DataStorageAdminLockInvalidPathException
    {
        /// <summary>
        /// Forwards the lock level, path, message and inner exception to the invalid-path base.
        /// </summary>
        public DataStorageAdminLockModelIsFolderException(AdminLockLevels lockLevel,
                                                          string          lockPath,
                                                          string          errMsg,
                                                          Exception       innerException) : base(lockLevel, lockPath, errMsg, innerException) {}

        /// <summary>
        /// Routes through the four-argument form with null as the inner exception.
        /// </summary>
        public DataStorageAdminLockModelIsFolderException(AdminLockLevels lockLevel,
                                                          string          lockPath,
                                                          string          errMsg) : this(lockLevel, lockPath, errMsg, null) {}

        /// <summary>
        /// Like the message-only forms, this leaves the lock level and path unset as far as this
        /// class is concerned.
        /// </summary>
        public DataStorageAdminLockModelIsFolderException() : base() { }

        public DataStorageAdminLockModelIsFolderException(string message) : base(message) { }

        public DataStorageAdminLockModelIsFolderException(string message, 
                                                          Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Supports rebuilding from serialized data by passing info and context on.
        /// </summary>
        protected DataStorageAdminLockModelIsFolderException(SerializationInfo info,
                                                             StreamingContext  context) : base(info, context) { }
    }
}
