/*
 * Raised when the path named for an administrator lock does not exist. It belongs to the
 * DataStorageAdminLockInvalidPathException branch, so one catch of that base handles it along with
 * the other bad-path cases. All of its constructors forward to that base.
 */
using System;
using System.Runtime.Serialization;

namespace DataStorageLocks.Exceptions
{
    /// <summary>
    /// Exceptions thrown when the path of an administrator lock does not exist.
    /// </summary>
    public class DataStorageAdminLockPathNotExistException : DataStorageAdminLockInvalidPathException
    {
        /// <summary>
        /// The level, path, message and inner exception reach the base unchanged.
        /// </summary>
        public DataStorageAdminLockPathNotExistException(AdminLockLevels lockLevel,
                                                         string          lockPath,
                                                         string          errMsg,
                                                         Exception       innerException) : base(lockLevel, lockPath, errMsg, innerException) {}

        /// <summary>
        /// The three-argument form supplies a null inner exception and otherwise matches the
        /// four-argument form.
        /// </summary>
        public DataStorageAdminLockPathNotExistException(AdminLockLevels lockLevel,
                                                         string          lockPath,
                                                         string          errMsg) : this(lockLevel, lockPath, errMsg, null) {}

        /// <summary>
        /// Neither this nor the message-only forms provide a lock level or path.
        /// </summary>
        public DataStorageAdminLockPathNotExistException() : base() { }

        public DataStorageAdminLockPathNotExistException(string message) : base(message) { }

        public DataStorageAdminLockPathNotExistException(string message, 
                                                         Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Rebuilds from serialized data through the base.
        /// </summary>
        protected DataStorageAdminLockPathNotExistException(SerializationInfo info,
                                                            StreamingContext  context) : base(info, context) { }
    }
}
