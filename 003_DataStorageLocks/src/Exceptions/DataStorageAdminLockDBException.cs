using DataStorageUtility.Exceptions;
using System;
using System.Runtime.Serialization;

namespace DataStorageLocks.Exceptions
{
    /// <summary>
    /// Common base class for exceptions related to the lock databases.
    /// </summary>
    public abstract class DataStorageLockDBException : DataStorageException
    {
        /// <summary>
        /// Abstract, so these constructors serve only derived classes. Catching this type covers
        /// both the admin and the model lock database failures.
        /// </summary>
        public DataStorageLockDBException(string errMsg, Exception innerException) : base(errMsg, innerException) { }

        public DataStorageLockDBException(string errMsg) : this(errMsg, null) { }

        public DataStorageLockDBException() : base() { }

        protected DataStorageLockDBException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>
    /// Common base class for exceptions related to the administrator lock database.
    /// </summary>
    public class DataStorageAdminLockDBException : DataStorageLockDBException
    {
        /// <summary>
        /// Catch this to handle any admin lock database failure: contention, corruption, creation
        /// and missing row all derive from it.
        /// </summary>
        public DataStorageAdminLockDBException(string errMsg, Exception innerException) : base(errMsg, innerException) { }

        public DataStorageAdminLockDBException(string errMsg) : this(errMsg, null) { }

        public DataStorageAdminLockDBException() : base() { }

        protected DataStorageAdminLockDBException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
