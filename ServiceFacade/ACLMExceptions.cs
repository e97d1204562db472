using System;
using System.Runtime.Serialization;

namespace IXVEVO.ActiveCheckLocalMode.ServiceFacade
{
    /// <summary>
    /// A job was started while another one runs.
    /// </summary>
    [Serializable]
    public class ACLMAlreadyRunningException : Exception
    {
        public ACLMAlreadyRunningException(string message) : base(message) { }
        protected ACLMAlreadyRunningException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>
    /// An update job failed.
    /// </summary>
    [Serializable]
    public class UpdatingFailedException : Exception
    {
        public UpdatingFailedException(string message, Exception innerException) : base(message, innerException) { }
        protected UpdatingFailedException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>
    /// The asset inventory component is not installed.
    /// </summary>
    [Serializable]
    public class HPAssetFailedException : Exception
    {
        public HPAssetFailedException(string message) : base(message) { }
        protected HPAssetFailedException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>
    /// ACLM could not set itself or a worker up, from the registry, the config file or the worker.
    /// </summary>
    [Serializable]
    public class InitializationException : Exception
    {
        public InitializationException(string message) : base(message) { }
        public InitializationException(string message, Exception innerException) : base(message, innerException) { }
        protected InitializationException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
