/*
 * Marks contention on an administrator lock database connection. It derives from
 * DataStorageAdminLockDBException, so a catch of that type or of DataStorageLockDBException also
 * takes it.
 */
using System;
using System.Runtime.Serialization;

namespace DataStorageLocks.Exceptions
{
    /// <summary>
    /// Exceptions thrown when a lock database connection detect contention.
    /// </summary>
    public class DataStorageAdminLockDBContentionException : DataStorageAdminLockDBException
    {
        public DataStorageAdminLockDBContentionException(string errMsg, Exception innerException) : base(errMsg, innerException) { }

        /// <summary>
        /// Passes a null inner exception to the two-argument form.
        /// </summary>
        public DataStorageAdminLockDBContentionException(string errMsg) : this(errMsg, null) { }

        public DataStorageAdminLockDBContentionException() : base() { }

        protected DataStorageAdminLockDBContentionException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
