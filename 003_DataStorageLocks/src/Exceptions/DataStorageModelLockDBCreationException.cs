/*
 * Reports that a model lock database could not be created. The class is internal, so only code in
 * this assembly can name or construct it, while outside callers can still catch it as
 * DataStorageModelLockDBException or DataStorageLockDBException.
 */
using DataStorageUtility;
using System;
using System.Runtime.Serialization;

namespace DataStorageLocks.Exceptions
{
    /// <summary>
    /// Exceptions thrown when an model lock database cannot be created.
    /// </summary>
    internal class DataStorageModelLockDBCreationException : DataStorageModelLockDBException
    {
        /// <summary>
        /// Passes the model name and kind to the base, which stores them as ModelPath and LockKind.
        /// </summary>
        public DataStorageModelLockDBCreationException(string modelName,
                                                       ModelLockKind lockKind, 
                                                       string errMsg,
                                                       Exception innerException) : base(modelName, lockKind, errMsg, innerException) {}

        /// <summary>
        /// Supplies a null inner exception and otherwise follows the four-argument form.
        /// </summary>
        public DataStorageModelLockDBCreationException(string modelName,
                                                       ModelLockKind lockKind, 
                                                       string errMsg) : this(modelName, lockKind, errMsg, null) {}

        /// <summary>
        /// These standard forms leave ModelPath null and LockKind at its default value.
        /// </summary>
        public DataStorageModelLockDBCreationException() : base() { }

        public DataStorageModelLockDBCreationException(string message) : base(message) { }

        public DataStorageModelLockDBCreationException(string message, Exception innerException) : base(message, innerException) { }

        protected DataStorageModelLockDBCreationException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
