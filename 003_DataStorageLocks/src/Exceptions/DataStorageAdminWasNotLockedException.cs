/*
 * Signals that a path held no administrator lock under the stated level. Like the busy case, it
 * derives directly from DataStorageAdminLockException rather than from the invalid-path branch, so
 * an invalid-path catch does not take it.
 */
using System;
using System.Runtime.Serialization;

namespace DataStorageLocks.Exceptions
{
    /// <summary>
    /// Exceptions thrown when a path was not locked under the indicated level.
    /// </summary>
    public class DataStorageAdminWasNotLockedException : DataStorageAdminLockException
    {
        /// <summary>
        /// The level and path are handed to the base together with the message and inner exception.
        /// </summary>
        public DataStorageAdminWasNotLockedException(AdminLockLevels lockLevel,
                                                     string          lockPath,
                                                     string          errMsg,
                                                     Exception       innerException) : base(lockLevel, lockPath, errMsg, innerException) {}

        /// <summary>
        /// Chains to the four-argument form, using null for the inner exception.
        /// </summary>
        public DataStorageAdminWasNotLockedException(AdminLockLevels lockLevel,
                                                     string          lockPath,
                                                     string          errMsg) : this(lockLevel, lockPath, errMsg, null) {}

        /// <summary>
        /// The standard constructors carry no lock level or path.
        /// </summary>
        public DataStorageAdminWasNotLockedException() : base() { }

        public DataStorageAdminWasNotLockedException(string message) : base(message) { }

        public DataStorageAdminWasNotLockedException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Restores an instance from serialized data by way of the base.
        /// </summary>
        protected DataStorageAdminWasNotLockedException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
