using System.Runtime.Serialization;
using DataStorageUtility.Exceptions;


namespace DataStorageLocks.Exceptions
{
    /// <summary>
    /// Indicates that a model was expected, but missing.
    /// </summary>
    public class DataStorageModelMissingException : DataStorageException
    {
        /// <summary>
        /// model that was missing, if known
        /// </summary>
        public string ModelName { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataStorageModelMissingException"/> class.
        /// </summary>
        /// <param name="modelName">Name of missing model, if known</param>
        /// <param name="errMsg">error message</param>
        /// <param name="innerException">inner exception</param>
        public DataStorageModelMissingException(string modelName, string errMsg, System.Exception innerException)
            : base(errMsg, innerException)
        {
            // Stored as given, so it may be null when the missing model is not known; no other
            // constructor sets it.
            ModelName = modelName;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataStorageModelMissingException"/> class.
        /// </summary>
        /// <param name="modelName">Name of missing model, if known</param>
        /// <param name="errMsg">error message</param>
        public DataStorageModelMissingException(string modelName, string errMsg)
            : this(modelName, errMsg, null)
        {
        }

        ///<summary>
        /// default ctor for .Net Exception Coverage Test compliance
        ///</summary>
        public DataStorageModelMissingException()
        {
        }

        ///<summary>
        /// ctor for .Net Exception Coverage Test compliance
        ///</summary>
        public DataStorageModelMissingException(string message)
            : base(message)
        {
        }

        ///<summary>
        /// ctor for .Net Exception Coverage Test compliance
        ///</summary>
        public DataStorageModelMissingException(string message, System.Exception innerException)
            : base(message, innerException)
        {
        }

        ///<summary>
        /// ctor for .Net Exception Coverage Test compliance
        ///</summary>
        protected DataStorageModelMissingException(SerializationInfo info, StreamingContext context)
            : base(info,context)
        {
        }
    }
}
