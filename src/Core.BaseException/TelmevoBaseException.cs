/*
 * Base exception whose Message comes from an overridable GetMessage, not from the constructor's
 * text, so subclasses set the wording by overriding either member.
 */
using Core.BaseException.Exceptions;
using System;
using System.Runtime.Serialization;

namespace Core.BaseException
{
    public class TelmevoBaseException : Exception
    {
        public TelmevoBaseException()
        {
        }
        public TelmevoBaseException(string message) : base(message)
        {
        }
        public TelmevoBaseException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public TelmevoBaseException(SerializationInfo serializationInfo, StreamingContext streamingContext) : base(serializationInfo, streamingContext)
        {
        }
        public override string Message => GetMessage();
        /// <summary>
        /// Default text is a fixed prefix plus the inner exception's Message, or nothing after it
        /// when there is no inner exception.
        /// </summary>
        protected virtual string GetMessage()
            => $"Unexpected error ocurred in Telmevo Agent. {(InnerException != null ? InnerException.Message : string.Empty)}";
    }
}
