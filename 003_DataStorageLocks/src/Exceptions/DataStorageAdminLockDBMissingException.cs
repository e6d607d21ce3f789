/*
 * Reports a missing row in an administrator lock database, passing only a message and an optional
 * inner exception through to DataStorageAdminLockDBException.
 */
using System;
using System.Runtime.Serialization;

namespace DataStorageLocks.Exceptions
{
    /// <summary>
    /// Exceptions thrown when a row in a lock database is missing.
    /// </summary>
    public class DataStorageAdminLockDBMissingException : DataStorageAdminLockDBException
    {
        public DataStorageAdminLockDBMissingException(string errMsg, Exception innerException) : base(errMsg, innerException) { }

        /// <summary>
        /// Chains with null as the inner exception, so the two-argument constructor is the single
        /// route to the base.
        /// </summary>
        public DataStorageAdminLockDBMissingException(string errMsg) : this(errMsg, null) { }

        public DataStorageAdminLockDBMissingException() : base() { }

        protected DataStorageAdminLockDBMissingException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
