/*
 * Signals that another process already holds a model lock of the given kind. It passes the model
 * name and lock kind into DataStorageModelLockException, which exposes the kind as ModelLockKind.
 * Every constructor forwards there without adding state.
 */
using DataStorageUtility;
using System;
using System.Runtime.Serialization;

namespace DataStorageLocks.Exceptions
{
    /// <summary>
    /// Exceptions thrown when a model cannot be locked because other process already has it locked at the indicated level.
    /// </summary>
    public class DataStorageModelAlreadyLockedException : DataStorageModelLockException
    {
        /// <summary>
        /// The kind given here becomes ModelLockKind, while the model name, message and inner
        /// exception go on further up to DataStorageLockException.
        /// </summary>
        public DataStorageModelAlreadyLockedException(string modelName,
                                                      ModelLockKind lockKind, 
                                                      string errMsg,
                                                      Exception innerException) : base(modelName, lockKind, errMsg, innerException) {}

        /// <summary>
        /// Uses a null inner exception and still sets ModelLockKind, because it routes through the
        /// four-argument form.
        /// </summary>
        public DataStorageModelAlreadyLockedException(string modelName, 
                                                      ModelLockKind lockKind, 
                                                      string errMsg) : this(modelName, lockKind, errMsg, null) {}

        /// <summary>
        /// This and the message-only forms leave ModelLockKind at its enum default, since only the
        /// four-argument base constructor assigns it.
        /// </summary>
        public DataStorageModelAlreadyLockedException() : base() { }

        public DataStorageModelAlreadyLockedException(string message) : base(message) { }

        public DataStorageModelAlreadyLockedException(string message, Exception innerException) : base(message, innerException) { }

        protected DataStorageModelAlreadyLockedException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
