/*
 * Reports contention on a model lock database connection. It carries the model and lock kind into
 * DataStorageModelLockDBException, where they appear as ModelPath and LockKind. Its base chain
 * ends in DataStorageLockDBException, which the admin database exceptions share.
 */
using DataStorageUtility;
using System;
using System.Runtime.Serialization;

namespace DataStorageLocks.Exceptions
{
    /// <summary>
    /// Exceptions thrown when a lock database connection detect contention.
    /// </summary>
    public class DataStorageModelLockDBContentionException : DataStorageModelLockDBException
    {
        /// <summary>
        /// The base stores the modelName argument as ModelPath, so that property holds whatever
        /// string the caller passes here.
        /// </summary>
        public DataStorageModelLockDBContentionException(string modelName,
                                                         ModelLockKind lockKind, 
                                                         string errMsg,
                                                         Exception innerException) : base(modelName, lockKind, errMsg, innerException) {}

        /// <summary>
        /// Routes through the four-argument form with a null inner exception, so ModelPath and
        /// LockKind are still set.
        /// </summary>
        public DataStorageModelLockDBContentionException(string modelName,
                                                         ModelLockKind lockKind, 
                                                         string errMsg) : this(modelName, lockKind, errMsg, null) {}

        /// <summary>
        /// In this and the message-only forms, ModelPath stays null and LockKind takes its enum
        /// default.
        /// </summary>
        public DataStorageModelLockDBContentionException() : base() { }

        public DataStorageModelLockDBContentionException(string message) : base(message) { }

        public DataStorageModelLockDBContentionException(string message, Exception innerException) : base(message, innerException) { }

        protected DataStorageModelLockDBContentionException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
