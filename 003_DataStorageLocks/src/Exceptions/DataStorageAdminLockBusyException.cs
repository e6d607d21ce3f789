/*
 * Signals that an administrator lock is busy, carrying the lock level and path along with the
 * message. Every constructor only forwards its arguments to DataStorageAdminLockException and adds
 * no state of its own.
 */
using System;
using System.Runtime.Serialization;

namespace DataStorageLocks.Exceptions
{
    /// <summary>
    /// Exceptions thrown when an administrator lock is busy.
    /// </summary>
    public class DataStorageAdminLockBusyException : DataStorageAdminLockException
    {
        /// <summary>
        /// The level, path, message and inner exception pass unchanged to the base, which decides
        /// what is kept.
        /// </summary>
        public DataStorageAdminLockBusyException(AdminLockLevels lockLevel,
                                                 string          lockPath,
                                                 string          errMsg,
                                                 Exception       innerException) : base(lockLevel, lockPath, errMsg, innerException) {}

        /// <summary>
        /// Chains to the four-argument form with a null inner exception, so both forms share one
        /// route to the base.
        /// </summary>
        public DataStorageAdminLockBusyException(AdminLockLevels lockLevel,
                                                 string          lockPath,
                                                 string          errMsg) : this(lockLevel, lockPath, errMsg, null) {}

        /// <summary>
        /// This and the message-only forms follow the usual exception constructor set, and they
        /// supply no lock level or path.
        /// </summary>
        public DataStorageAdminLockBusyException() : base() { }

        public DataStorageAdminLockBusyException(string message) : base(message) { }

        public DataStorageAdminLockBusyException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Rebuilds an instance from serialized data by handing info and context to the base.
        /// </summary>
        protected DataStorageAdminLockBusyException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
