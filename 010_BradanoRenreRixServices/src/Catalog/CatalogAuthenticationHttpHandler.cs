/*
 * Attaches HTTP Basic credentials, supplied at runtime, to every request passing through this
 * handler. Authenticate builds and stores the header, marks the credentials as set and signals
 * AuthenticationUpdated. SendAsync then copies the stored header onto each outgoing request before
 * handing it down the chain, so requests sent before Authenticate carry a null Authorization
 * header.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Bradano.RenreRix.Services.Catalog;

namespace Bradano.RenreRix.Services.Catalog {

	internal sealed class CatalogAuthenticationHttpHandler : DelegatingHandler, ICatalogAuthenticator {

		AuthenticationHeaderValue _header;
		Subject<Unit> _updated = new Subject<Unit>();

		internal CatalogAuthenticationHttpHandler() {
			// AsObservable hides the subject, so subscribers can listen for updates but cannot
			// push them.
			AuthenticationUpdated = _updated.AsObservable();
		}

		public bool CredentialsSet { get; private set; }

		public IObservable<Unit> AuthenticationUpdated { get; }

		public void Authenticate(AuthenticationSchemes authenticationScheme, string username, string password) {
			// The header value is "Basic " plus the Base64 of the UTF-8 text "username:password";
			// for example "a" and "b" give "Basic YTpi".
			_header = AuthenticationHeaderValue.Parse("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password)));
			CredentialsSet = true;
			_updated.OnNext(Unit.Default);
		}

		protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) {
			// Replaces any Authorization header already set on the request.
			request.Headers.Authorization = _header;
			return base.SendAsync(request, cancellationToken);
		}
	}

}
