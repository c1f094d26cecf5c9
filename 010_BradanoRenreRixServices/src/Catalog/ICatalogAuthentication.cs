using System.Net;

namespace Bradano.RenreRix.Services.Catalog
{
	/// <summary>
	/// A service that allows a way to work with and provide basic authentication info against the RENVINIA Catalog API.
	/// </summary>
	public interface ICatalogAuthentication
	{
		/// <summary>
		/// Used to configure the class for any authentication required when making requests for RENVINIA catalog data.
		/// </summary>
		/// <remarks>This method has to be invoked at application startup before any catalog chores happen.</remarks>
		void SetAuthenticationRequired(bool authenticationRequired, AuthenticationSchemes authenticationScheme = AuthenticationSchemes.None, NetworkCredential? credentials = null);

		/// <summary>
		/// Whether any authentication is required when making requests for RENVINIA catalog data.
		/// </summary>
		bool AuthenticationRequired { get; }

		/// <summary>
		/// Which authentication scheme to apply when authentication is required for RENVINIA catalog data requests.
		/// </summary>
		AuthenticationSchemes AuthenticationScheme { get; }

		/// <summary>
		/// The credential to apply when authentication is required for RENVINIA catalog data requests.
		/// </summary>
		NetworkCredential Credential { get; }

		/// <summary>
		/// Builds a pre-resolved value for the "Basic" scheme Authorization header.
		/// </summary>
		/// <returns>The pre-resolved value, in the form of a Base64 encoded string; or <see langword="null"/>, indicating no authentication and, hence, no pre-resolved value.</returns>
		/// <remarks>
		/// This method only pays attention to <see cref="AuthenticationRequired"/> and <see cref="Credential"/>, and builds the value in a vacuum of said properties do not change during the lifespan of the process.
		/// </remarks>
		string GetBasicAuthorizationHeaderValue();
	}
}
