using System;
using TrackIt.Framework.ErrorHandling;

namespace TrackIt.Core.Credential
{
    /// <summary>
    /// The credentials of a signed-in user or component.
    /// </summary>
    [Serializable]
    public class SecurityCredentials
    {
        /// <summary>Creates the credentials of the named user.</summary>
        public SecurityCredentials(string userName)
        {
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
    }
}
