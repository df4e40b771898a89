using System;
using System.Runtime.Serialization;
using TrackIt.Framework.ErrorHandling;

namespace TrackIt.Core.Search
{
    /// <summary>
    /// The Search service's own error codes.
    /// </summary>
    public enum SearchErrorCode
    {
        IndexCreationDataLoadError,
        DataError
    }

    /// <summary>
    /// An error of the Search service.
    /// </summary>
    [Serializable]
    public class SearchException : BaseException
    {
        /// <summary>Creates the exception for a general error code.</summary>
        public SearchException(ErrorCode errorCode, params object[] args) : base(errorCode, null, args)
        {
        }

        /// <summary>Creates the exception for a general error code, wrapping the cause.</summary>
        public SearchException(Exception innerException, ErrorCode errorCode, params object[] args) : base(errorCode, innerException, args)
        {
        }

        /// <summary>Creates the exception for a Search error code.</summary>
        public SearchException(SearchErrorCode errorCode) : base(errorCode, null)
        {
        }

        /// <summary>Creates the exception for a Search error code, wrapping the cause.</summary>
        public SearchException(Exception innerException, SearchErrorCode errorCode) : base(errorCode, innerException)
        {
        }

        /// <summary>Wraps the cause.</summary>
        public SearchException(Exception innerException) : base(SearchErrorCode.DataError, innerException)
        {
        }

        /// <summary>Deserializes the exception.</summary>
        protected SearchException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
