/*
 * Reports a missing row in a model lock database, carrying the model and lock kind into
 * DataStorageModelLockDBException as ModelPath and LockKind. It adds no members of its own.
 */
using DataStorageUtility;
using System;
using System.Runtime.Serialization;

namespace DataStorageLocks.Exceptions
{
    /// <summary>
    /// Exceptions thrown when a row in a lock database is missing.
    /// </summary>
    public class DataStorageModelLockDBMissingException : DataStorageModelLockDBException
    {
        /// <summary>
        /// The model name passes to the base as its model path argument, and the kind becomes
        /// LockKind.
        /// </summary>
        public DataStorageModelLockDBMissingException(string modelName,
                                                      ModelLockKind lockKind, 
                                                      string errMsg,
                                                      Exception innerException) : base(modelName, lockKind, errMsg, innerException) {}

        /// <summary>
        /// Chains with a null inner exception, so ModelPath and LockKind are still set.
        /// </summary>
        public DataStorageModelLockDBMissingException(string modelName,
                                                      ModelLockKind lockKind, 
                                                      string errMsg) : this(modelName, lockKind, errMsg, null) {}

        /// <summary>
        /// In these standard forms, ModelPath is null and LockKind holds the enum default.
        /// </summary>
        public DataStorageModelLockDBMissingException() : base() { }

        public DataStorageModelLockDBMissingException(string message) : base(message) { }

        public DataStorageModelLockDBMissingException(string message, Exception innerException) : base(message, innerException) { }

        protected DataStorageModelLockDBMissingException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
