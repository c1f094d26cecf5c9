/*
 * Holds a media item's markers and introduction marker, a hash, optional document and Bible book
 * and chapter numbers, spoken and written language symbols, and a type string.
 */
using System.Collections.Generic;

namespace Bradano.Meps.PubMedia.Metadata
{
	public interface IMarkersContainer
	{
		string Hash { get; set; }

		IMarker Introduction { get; set; }

		int? DocumentId { get; set; }

		int? BibleBookNumber { get; set; }

		int? BibleBookChapter { get; set; }

		string MepsLanguageSpoken { get; set; }

		string MepsLanguageWritten { get; set; }

		string Type { get; set; }

		IReadOnlyList<IMarker> Markers { get; set; }
	}
}
