// Stand-in for the product's sign-in service (TrackIt.Core.Security) and its component password scheme
// (TrackIt.Utility.Encryption): the real service is not rebuilt here. Authenticate gives credentials for the
// component named; no password is checked.
using System;
using TrackIt.Core.Credential;

namespace TrackIt.Core.Security
{
    /// <summary>
    /// The name and password a component signs in with.
    /// </summary>
    public class ComponentName
    {
        private string _identifier;

        /// <summary>Creates the component name.</summary>
        public ComponentName(string identifier, string password)
        {
            _identifier = identifier;
        }

        /// <summary>The component's identifier.</summary>
        public string Identifier
        {
            get { return _identifier; }
        }
    }

    /// <summary>
    /// Stand-in for the sign-in service.
    /// </summary>
    public class Security : IDisposable
    {
        /// <summary>Credentials for the named component.</summary>
        public SecurityCredentials Authenticate(ComponentName componentName)
        {
            return new SecurityCredentials(componentName.Identifier);
        }

        /// <summary>Releases the service.</summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Gives the sign-in service.
    /// </summary>
    public static class SecurityFactory
    {
        /// <summary>The sign-in service.</summary>
        public static Security GetInstance()
        {
            return new Security();
        }
    }
}

namespace TrackIt.Utility.Encryption
{
    /// <summary>
    /// Stand-in for the component password scheme.
    /// </summary>
    public static class ComponentEncryption
    {
        /// <summary>The password of the component: its identifier, reversed.</summary>
        public static string CreateComponentPassword(string identifier)
        {
            char[] characters = identifier.ToCharArray();
            Array.Reverse(characters);
            return new string(characters);
        }
    }
}
