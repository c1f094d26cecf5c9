/*
 * Catalog server kinds, plus the contract for switching between them. Callers choose a
 * CatalogType, observe the current type and any connection failures, and receive an authenticator
 * whenever credentials are requested.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using Bradano.Meps.RenreRix.Catalog;

namespace Bradano.RenreRix.Services.Catalog {
	public enum CatalogType {
		Production,
		Dev,
		DevStable,
		Draft
	}

	public interface ICatalogSelector {
		IObservable<CatalogType> ConnectionFailed { get; }
		IObservable<CatalogType> CurrentCatalogType { get; }
		IObservable<ICatalogAuthenticator> AuthenticationRequest { get; }
		IObservable<bool> IsTestCatalogServerReachable();
		IObservable<ICatalog> SwitchCatalog(CatalogType catalogType);
	}

}
