/*
 * Base for model locking problems that adds the lock kind to whatever DataStorageLockException
 * keeps. The model name and message travel to that base, and the model-lock subclasses here all
 * route their model-aware constructors through the four-argument form.
 */
using DataStorageUtility;
using System;
using System.Runtime.Serialization;

namespace DataStorageLocks.Exceptions
{
    /// <summary>
    /// Exceptions thrown when there is a problem locking a model.
    /// </summary>
    public class DataStorageModelLockException : DataStorageLockException
    {
        /// <summary>
        /// Only the four-argument constructor assigns this property, so it holds the enum default
        /// whenever any other constructor is used.
        /// </summary>
        public ModelLockKind ModelLockKind { get; private set; }

        /// <summary>
        /// The model name, message and inner exception go to DataStorageLockException, and only the
        /// kind is kept here.
        /// </summary>
        public DataStorageModelLockException(string modelName,
                                             ModelLockKind lockKind, 
                                             string errMsg,
                                             Exception innerException) : base(modelName, errMsg, innerException) { ModelLockKind = lockKind; }

        /// <summary>
        /// Delegates to the four-argument form with a null inner exception, so ModelLockKind is
        /// still set.
        /// </summary>
        public DataStorageModelLockException(string modelName,
                                             ModelLockKind lockKind, 
                                             string errMsg) : this(modelName, lockKind, errMsg, null) {}

        /// <summary>
        /// ModelLockKind is not assigned by this or by the message-only and serialization
        /// constructors.
        /// </summary>
        public DataStorageModelLockException() : base() { }

        public DataStorageModelLockException(string message) : base(message) { }

        public DataStorageModelLockException(string message, Exception innerException) : base(message, innerException) { }

        protected DataStorageModelLockException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
