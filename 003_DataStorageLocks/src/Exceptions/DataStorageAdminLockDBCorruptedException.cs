/*
 * Reports a corrupted administrator lock database, carrying only a message and an optional inner
 * exception. As a DataStorageAdminLockDBException, it is caught together with the other admin lock
 * database failures.
 */
using System;
using System.Runtime.Serialization;

namespace DataStorageLocks.Exceptions
{
    /// <summary>
    /// Exceptions thrown when a lock database was corrupted.
    /// </summary>
    public class DataStorageAdminLockDBCorruptedException : DataStorageAdminLockDBException
    {
        /// <summary>
        /// The message and inner exception go to the base unchanged, and no lock level or path is
        /// recorded, unlike the admin lock path exceptions.
        /// </summary>
        public DataStorageAdminLockDBCorruptedException(string errMsg, Exception innerException) : base(errMsg, innerException) { }

        public DataStorageAdminLockDBCorruptedException(string errMsg) : this(errMsg, null) { }

        public DataStorageAdminLockDBCorruptedException() : base() { }

        protected DataStorageAdminLockDBCorruptedException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
