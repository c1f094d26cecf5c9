using System;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using Validation;

[assembly: InternalsVisibleTo("RenreRix.Services.Tests")]
namespace Bradano.RenreRix.Services.Catalog
{
    /// <summary>
    /// Provides the ability to configure and retrieve a network credential to be used
    /// with any http roundtrip service calls related to the catalog.
    /// </summary>
    public class CatalogAuthentication : ICatalogAuthentication
    {
        // User Name and Password should be set per app
        // Cached password
        private NetworkCredential _cachedCredentials;
        /// <summary>
        /// Holds None until SetAuthenticationRequired is called, so
        /// GetBasicAuthorizationHeaderValue throws before any credentials are set.
        /// </summary>
        private AuthenticationSchemes _authenticationScheme;
        public bool AuthenticationRequired { get; private set; }
        public AuthenticationSchemes AuthenticationScheme 
        { 
            get { return _authenticationScheme; }
        }
        /// <summary>
        /// Retrieves the <see cref="NetworkCredential"/> for authentication
        /// </summary>
        public NetworkCredential Credential
        {
            get { return _cachedCredentials; }
        }

        /// <summary>
        /// Sets the credentials to be used
        /// </summary>
        /// <param name="authenticationRequired">Authentication is required</param>
        /// <param name="authenticationScheme">Schema that should be used</param>
        /// <param name="credentials">Username and password</param>
        public void SetAuthenticationRequired(bool authenticationRequired, AuthenticationSchemes authenticationScheme = AuthenticationSchemes.None, NetworkCredential credentials = null)
        {
            // Assert that if authenticationRequired is true then authenticationScheme must not be None and credentials must be provided.
            // Also assert that if authenticationRequired is false then authenticationScheme must be None and credentials must not be provided.
            Requires.Argument(
                (authenticationRequired && authenticationScheme != AuthenticationSchemes.None && credentials != null && !string.IsNullOrEmpty(credentials.Password) && !string.IsNullOrEmpty(credentials.UserName))
                ||
                (!authenticationRequired && authenticationScheme == AuthenticationSchemes.None && credentials == null), "credentials", "Credentials must be null if authentication is not required or populated if authentication is required.");

            // The three fields are assigned only after the Requires check passes, so a rejected
            // call leaves the earlier settings in place.
            AuthenticationRequired = authenticationRequired;
            _cachedCredentials = credentials;
            _authenticationScheme = authenticationScheme;
        }

        /// <summary>
        /// Retrieves the encoded basic authorization header value. This can be used when you want to provide a user credential within an http header.
        /// </summary>
        /// <returns>Returns the string value to be used in the Authorization header.</returns>
        public string GetBasicAuthorizationHeaderValue()
        {
            // ReSharper disable once ExceptionNotDocumented
            // ReSharper disable once ExceptionNotDocumentedOptional
            Requires.Argument(_authenticationScheme == AuthenticationSchemes.Basic, "_authenticationScheme", "Scheme should have been set to Basic in the last call to SetAuthenticationRequired");
            // ReSharper disable once ExceptionNotDocumented
            // ReSharper disable once ExceptionNotDocumentedOptional
            Requires.NotNull(_cachedCredentials, "_cachedCredentials");

            // The user name and password are joined with a single colon. For user "a" and password
            // "b" the bytes of "a:b" are encoded to "YTpi", which gives "Basic YTpi". A colon
            // inside the user name would make the split ambiguous.
            byte[] authData = Encoding.UTF8.GetBytes(_cachedCredentials.UserName + ":" + _cachedCredentials.Password);
            // Base64 output never holds spaces, so the result always has the two-token form that
            // AuthenticationHeaderValue.TryParse expects.
            return "Basic " + Convert.ToBase64String(authData);
        }
    }
}
