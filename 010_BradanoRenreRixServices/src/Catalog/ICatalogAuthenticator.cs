/*
 * Contract for supplying catalog credentials at runtime, reporting whether they are set and
 * signalling each update.
 */
using System;
using System.Net;
using System.Reactive;

namespace Bradano.RenreRix.Services.Catalog {

	public interface ICatalogAuthenticator {
		bool CredentialsSet { get; }
		IObservable<Unit> AuthenticationUpdated { get; }
		void Authenticate(AuthenticationSchemes authenticationScheme, string username, string password);
	}

}
