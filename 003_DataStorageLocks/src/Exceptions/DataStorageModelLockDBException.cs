/*
 * Base for model lock database failures. It records the model and lock kind involved in two
 * properties that only its own constructors can set. Because it derives from
 * DataStorageLockDBException, one catch of that type covers both model and administrator database
 * failures, and the model subclasses pass their model and kind through its four-argument
 * constructor.
 */
using DataStorageUtility;
using System;
using System.Runtime.Serialization;

namespace DataStorageLocks.Exceptions
{
    /// <summary>
    /// Exceptions thrown when there was a problem with model lock database.
    /// </summary>
    public class DataStorageModelLockDBException : DataStorageLockDBException
    {
        /// <summary>
        /// Model associated with the exception.
        /// </summary>
        public String ModelPath { get; private set; }

        /// <summary>
        /// Kind of lock involved in the exception.
        /// </summary>
        public ModelLockKind LockKind { get; private set; }

        /// <summary>
        /// The only constructor that assigns ModelPath and LockKind. It sets both after the base
        /// has taken the message and inner exception.
        /// </summary>
        public DataStorageModelLockDBException(string modelPath,
                                               ModelLockKind   lockKind, 
                                               string          errMsg,
                                               Exception       innerException) : base(errMsg, innerException) { ModelPath = modelPath; LockKind = lockKind; }

        /// <summary>
        /// Goes through the four-argument form with a null inner exception, so both properties are
        /// still assigned.
        /// </summary>
        public DataStorageModelLockDBException(string modelPath, 
                                               ModelLockKind lockKind, 
                                               string        errMsg) : this(modelPath, lockKind, errMsg, null) {}

        /// <summary>
        /// ModelPath stays null and LockKind keeps its enum default here and in the two
        /// message-only forms.
        /// </summary>
        public DataStorageModelLockDBException() : base() { }

        public DataStorageModelLockDBException(string message) : base(message) { }

        public DataStorageModelLockDBException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Used when an instance is rebuilt from serialized data, and it hands info and context to
        /// the base.
        /// </summary>
        protected DataStorageModelLockDBException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
