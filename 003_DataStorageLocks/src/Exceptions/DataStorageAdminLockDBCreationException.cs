/*
 * Reports that an administrator lock database could not be created. It holds nothing beyond a
 * message and an inner exception, and its base chain places it under DataStorageLockDBException.
 */
using System;
using System.Runtime.Serialization;

namespace DataStorageLocks.Exceptions
{
    /// <summary>
    /// Exceptions thrown when an admin lock database cannot be created.
    /// </summary>
    public class DataStorageAdminLockDBCreationException : DataStorageAdminLockDBException
    {
        public DataStorageAdminLockDBCreationException(string errMsg, Exception innerException) : base(errMsg, innerException) { }

        /// <summary>
        /// Behaves like the two-argument form with a null inner exception.
        /// </summary>
        public DataStorageAdminLockDBCreationException(string errMsg) : this(errMsg, null) { }

        public DataStorageAdminLockDBCreationException() : base() { }

        protected DataStorageAdminLockDBCreationException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
