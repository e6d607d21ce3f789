/*
 * Signals that a model lock cannot be upgraded because another lock conflicts with it. It forwards
 * the model name and lock kind to DataStorageModelLockException, so a catch of that base also
 * takes it.
 */
using DataStorageUtility;
using System;
using System.Runtime.Serialization;

namespace DataStorageLocks.Exceptions
{
    /// <summary>
    /// Exceptions thrown when a model lock cannot be upgraded because of a conflicting lock.
    /// </summary>
    public class DataStorageModelLockUpgradeConflictException : DataStorageModelLockException
    {
        /// <summary>
        /// The lock kind given here is the one reported through ModelLockKind, and the name and
        /// message continue up the chain.
        /// </summary>
        public DataStorageModelLockUpgradeConflictException(string modelName,
                                                            ModelLockKind lockKind, 
                                                            string errMsg,
                                                            Exception innerException) : base(modelName, lockKind, errMsg, innerException) {}

        /// <summary>
        /// Passes null as the inner exception and still sets ModelLockKind through the
        /// four-argument form.
        /// </summary>
        public DataStorageModelLockUpgradeConflictException(string modelName,
                                                            ModelLockKind lockKind, 
                                                            string errMsg) : this(modelName, lockKind, errMsg, null) {}

        /// <summary>
        /// This and the message-only forms leave ModelLockKind at its enum default.
        /// </summary>
        public DataStorageModelLockUpgradeConflictException() : base() { }

        public DataStorageModelLockUpgradeConflictException(string message) : base(message) { }

        public DataStorageModelLockUpgradeConflictException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Rebuilds an instance from serialized data by way of the base.
        /// </summary>
        protected DataStorageModelLockUpgradeConflictException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
