/*
 * Signals that a model held no lock of the indicated kind. It passes the model name and kind to
 * DataStorageModelLockException and adds nothing of its own.
 */
using DataStorageUtility;
using System;
using System.Runtime.Serialization;

namespace DataStorageLocks.Exceptions
{
    /// <summary>
    /// Exceptions thrown when a model was not locked under the indicated level.
    /// </summary>
    public class DataStorageModelWasNotLockedException : DataStorageModelLockException
    {
        /// <summary>
        /// The kind becomes ModelLockKind on the base, and the model name, message and inner
        /// exception go on to DataStorageLockException.
        /// </summary>
        public DataStorageModelWasNotLockedException(string modelName,
                                                     ModelLockKind lockKind, 
                                                     string errMsg,
                                                     Exception innerException) : base(modelName, lockKind, errMsg, innerException) {}

        /// <summary>
        /// Calls the four-argument form with a null inner exception, so ModelLockKind is still
        /// assigned.
        /// </summary>
        public DataStorageModelWasNotLockedException(string modelName,
                                                     ModelLockKind lockKind, 
                                                     string errMsg) : this(modelName, lockKind, errMsg, null) {}

        /// <summary>
        /// ModelLockKind keeps its default value when this or the message-only forms are used.
        /// </summary>
        public DataStorageModelWasNotLockedException() : base() { }

        public DataStorageModelWasNotLockedException(string message) : base(message) { }

        public DataStorageModelWasNotLockedException(string message, Exception innerException) : base(message, innerException) { }

        protected DataStorageModelWasNotLockedException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
