/*
 * Signals that a model cannot be locked because another process holds a lock on it. Like the
 * already-locked case, it derives from DataStorageModelLockException and forwards the model name
 * and lock kind there.
 */
using DataStorageUtility;
using System;
using System.Runtime.Serialization;

namespace DataStorageLocks.Exceptions
{
    /// <summary>
    /// Exceptions thrown when a model cannot be locked because other process is holding a lock for this model.
    /// </summary>
    public class DataStorageModelLockBusyException : DataStorageModelLockException
    {
        /// <summary>
        /// The lock kind ends up in ModelLockKind on the base, and the other arguments continue to
        /// DataStorageLockException.
        /// </summary>
        public DataStorageModelLockBusyException(string modelName,
                                                 ModelLockKind lockKind, 
                                                 string errMsg,
                                                 Exception innerException) : base(modelName, lockKind, errMsg, innerException) {}

        /// <summary>
        /// Chains with a null inner exception, so ModelLockKind is still assigned.
        /// </summary>
        public DataStorageModelLockBusyException(string modelName,
                                                 ModelLockKind lockKind, 
                                                 string errMsg) : this(modelName, lockKind, errMsg, null) {}

        /// <summary>
        /// ModelLockKind keeps its default value when this or the message-only forms are used.
        /// </summary>
        public DataStorageModelLockBusyException() : base() { }

        public DataStorageModelLockBusyException(string message) : base(message) { }

        public DataStorageModelLockBusyException(string message, Exception innerException) : base(message, innerException) { }

        protected DataStorageModelLockBusyException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
