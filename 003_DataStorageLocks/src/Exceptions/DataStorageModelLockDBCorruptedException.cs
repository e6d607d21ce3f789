/*
 * Reports a corrupted model lock database, recording which model and lock kind were involved
 * through the DataStorageModelLockDBException properties. All constructors defer to that base.
 */
using DataStorageUtility;
using System;
using System.Runtime.Serialization;

namespace DataStorageLocks.Exceptions
{
    /// <summary>
    /// Exceptions thrown when a lock database was corrupted.
    /// </summary>
    public class DataStorageModelLockDBCorruptedException : DataStorageModelLockDBException
    {
        /// <summary>
        /// The model name becomes the base's ModelPath, and the lock kind becomes LockKind. The
        /// message and inner exception go further up the chain.
        /// </summary>
        public DataStorageModelLockDBCorruptedException(string modelName,
                                                        ModelLockKind lockKind, 
                                                        string errMsg,
                                                        Exception innerException) : base(modelName, lockKind, errMsg, innerException) {}

        /// <summary>
        /// Calls the four-argument form with null as the inner exception.
        /// </summary>
        public DataStorageModelLockDBCorruptedException(string modelName,
                                                        ModelLockKind lockKind, 
                                                        string errMsg) : this(modelName, lockKind, errMsg, null) {}

        /// <summary>
        /// Neither ModelPath nor LockKind is assigned here or in the message-only forms, so they
        /// hold null and the enum default.
        /// </summary>
        public DataStorageModelLockDBCorruptedException() : base() { }

        public DataStorageModelLockDBCorruptedException(string message) : base(message) { }

        public DataStorageModelLockDBCorruptedException(string message, Exception innerException) : base(message, innerException) { }

        protected DataStorageModelLockDBCorruptedException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
