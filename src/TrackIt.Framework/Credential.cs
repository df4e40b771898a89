using System;
using System.Runtime.Serialization;
using TrackIt.Framework.ErrorHandling;

namespace TrackIt.Core.Credential
{
    /// <summary>
    /// The credentials of a signed-in user or component.
    /// </summary>
    [Serializable]
    public class SecurityCredentials
    {
        private string _userName;

        /// <summary>Creates the credentials of the named user.</summary>
        public SecurityCredentials(string userName)
        {
            _userName = userName;
        }

        /// <summary>The user's name.</summary>
        public string UserName
        {
            get { return _userName; }
        }
    }

    /// <summary>
    /// Errors of credentials.
    /// </summary>
    public enum CredentialsErrorCode
    {
        NoCredentialsInContext
    }

    /// <summary>
    /// Thrown when the current thread holds no credentials.
    /// </summary>
    [Serializable]
    public class CredentialsNotInContextException : BaseException
    {
        /// <summary>Creates the exception.</summary>
        public CredentialsNotInContextException(CredentialsErrorCode errorCode) : base(errorCode, null)
        {
        }

        /// <summary>Deserializes the exception.</summary>
        protected CredentialsNotInContextException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
