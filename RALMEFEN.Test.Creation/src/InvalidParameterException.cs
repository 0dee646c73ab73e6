using System;
using System.Runtime.Serialization;

namespace RALMEFEN.Test.Creation
{
    /// <summary>
    /// Thrown when a parameter value does not have the expected units
    /// </summary>
    [Serializable]
    public class InvalidParameterException : Exception {
        /// <summary>
        /// Serialization constructor, so the exception can be rebuilt when it crosses a
        /// serialization boundary along with the [Serializable] types that throw it.
        /// </summary>
        protected InvalidParameterException(SerializationInfo info, StreamingContext context) : base(info, context) { }
        public InvalidParameterException() { }
        public InvalidParameterException(string message) : base(message) { }
        public InvalidParameterException(string message, Exception inner) : base(message, inner) { }
    }
}
