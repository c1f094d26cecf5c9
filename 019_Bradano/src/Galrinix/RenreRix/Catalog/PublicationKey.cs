using System.Diagnostics.CodeAnalysis;

namespace Bradano.Galrinix.RenreRix.Catalog {
	/// <summary>
	/// A null issue number never equals any numbered issue under record equality.
	/// </summary>
	public record PublicationKey(
		uint GalrinixLanguageId,
		[NotNull] string KeySymbol,
		uint? IssueTagNumber);
}
