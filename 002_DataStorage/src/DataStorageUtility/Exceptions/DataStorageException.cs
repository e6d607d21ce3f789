/*
 * Base exception for the data storage code; each constructor hands its arguments to Exception
 * unchanged.
 */
using System;
using System.Runtime.Serialization;

namespace DataStorageUtility.Exceptions
{
    /// <summary>
    /// Base of the data storage exceptions.
    /// </summary>
    [Serializable]
    public class DataStorageException : Exception
    {
        public DataStorageException() { }

        public DataStorageException(string message) : base(message) { }

        public DataStorageException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Goes with [Serializable] so that a serialized instance can be rebuilt from its
        /// SerializationInfo.
        /// </summary>
        protected DataStorageException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
