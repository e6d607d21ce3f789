namespace DataStorageLocks.Exceptions
{
    using System;
    using System.Runtime.Serialization;
    using DataStorageUtility.Exceptions;

    /// <summary>
    /// Base class for all exceptions readily associated with a lock model.
    /// </summary>
    public abstract class DataStorageLockException : DataStorageException
    {
        /// <summary>
        /// Gets the name of the model where the exception occured.
        /// </summary>
        public String ModelName { get; private set; }

        /// <summary>
        /// Initializes a new instance of the DataStorageLockException class.
        /// </summary>
        /// <param name="modelName">The model name.</param>
        /// <param name="errMsg">Error message.</param>
        /// <param name="innerException">The causing exception.</param>
        public DataStorageLockException(String modelName, String errMsg, Exception innerException) : base(errMsg, innerException)
        {
            // ModelName is set only by this constructor and the two-argument one that chains to
            // it. Instances made by the other constructors, including deserialization, leave it
            // null. The protected serialization constructor does not read it back, so after a
            // serialization round trip ModelName is null even if it was set before. Callers
            // reading ModelName must handle null.
            this.ModelName = modelName;
        }

        /// <summary>
        /// Initializes a new instance of the DataStorageLockException class.
        /// </summary>
        /// <param name="modelName">The model name.</param>
        /// <param name="errMsg">Error message.</param>
        public DataStorageLockException(String modelName, String errMsg) : this(modelName, errMsg, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the DataStorageLockException class.
        /// </summary>
        public DataStorageLockException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the DataStorageLockException class.
        /// </summary>
        public DataStorageLockException(String message) : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the DataStorageLockException class.
        /// </summary>
        public DataStorageLockException(String message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Initializes a new instance of the DataStorageLockException class.
        /// </summary>
        protected DataStorageLockException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
