/*
 * Reports an invalid path for a model lock, carrying the model and lock kind into the
 * DataStorageModelLockDBException properties. It is therefore caught with the other model lock
 * database failures rather than with the administrator invalid-path exceptions.
 */
using DataStorageUtility;
using System;
using System.Runtime.Serialization;

namespace DataStorageLocks.Exceptions
{
    /// <summary>
    /// Exceptions thrown when the path of a model lock is invalid.
    /// </summary>
    public class DataStorageModelLockDBPathException : DataStorageModelLockDBException
    {
        /// <summary>
        /// The model name and kind are stored by the base as ModelPath and LockKind.
        /// </summary>
        public DataStorageModelLockDBPathException(string modelName,
                                                   ModelLockKind lockKind, 
                                                   string errMsg,
                                                   Exception innerException) : base(modelName, lockKind, errMsg, innerException) {}

        /// <summary>
        /// Uses a null inner exception and still assigns both properties through the four-argument
        /// form.
        /// </summary>
        public DataStorageModelLockDBPathException(string modelName,
                                                   ModelLockKind lockKind, 
                                                   string errMsg) : this(modelName, lockKind, errMsg, null) {}

        /// <summary>
        /// These forms leave ModelPath null and LockKind at its default value.
        /// </summary>
        public DataStorageModelLockDBPathException() : base() { }

        public DataStorageModelLockDBPathException(string message) : base(message) { }

        public DataStorageModelLockDBPathException(string message, Exception innerException) : base(message, innerException) { }

        protected DataStorageModelLockDBPathException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
