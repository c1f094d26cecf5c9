/*
 * Init-only record holding a key symbol, an issue tag number and a sequence of language ids.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Bradano.Meps.RenreRix.Catalog {
	public record PublicationAddendum {
		public string KeySymbol { get; init; }
		public int IssueTagNumber { get; init; }
		public IEnumerable<int> LanguageIds { get; init; }
	}
}
