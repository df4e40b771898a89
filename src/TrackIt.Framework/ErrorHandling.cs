using System;
using System.Runtime.Serialization;

namespace TrackIt.Framework.ErrorHandling
{
    /// <summary>
    /// The product's general error codes.
    /// </summary>
    public enum ErrorCode
    {
        ConfigurationError,
        InvalidConfigurationValue,
        ComponentInitializationError
    }

    /// <summary>
    /// The base of the product's exceptions: the message names the error code and its arguments.
    /// </summary>
    [Serializable]
    public class BaseException : Exception
    {
        /// <summary>
        /// Creates the exception for the error code, with its arguments and the exception it wraps.
        /// </summary>
        public BaseException(Enum errorCode, Exception innerException, params object[] args)
            : base(errorCode + (args == null || args.Length == 0 ? "" : ": " + string.Join(", ", args))
                  + (innerException == null ? "" : ": " + innerException.Message), innerException)
        {
        }

        /// <summary>
        /// Deserializes the exception.
        /// </summary>
        protected BaseException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    /// <summary>
    /// Reports of exceptions.
    /// </summary>
    public static class ErrorUtility
    {
        /// <summary>
        /// The exception's type, message and stack trace, with those of its inner exceptions.
        /// </summary>
        public static string GetExceptionReport(Exception exception)
        {
            return exception.ToString();
        }
    }
}
