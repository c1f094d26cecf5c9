/*
 * Positional record identifying a publication by language id, key symbol and optional issue tag,
 * compared by value.
 */
using System.Diagnostics.CodeAnalysis;

namespace Bradano.Meps.RenreRix.Catalog {
	public record PublicationKey(
		uint MepsLanguageId,
		[NotNull] string KeySymbol,
		uint? IssueTagNumber);
}
