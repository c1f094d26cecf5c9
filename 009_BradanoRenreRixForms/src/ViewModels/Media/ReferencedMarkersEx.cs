/*
 * Checks whether a paragraph or verse falls inside a referenced range from an extract, an internal
 * link or a Bible chapter citation. The paragraph overloads treat a missing begin ordinal as
 * covering everything, and a missing end as open-ended. The document overloads also require the
 * document ids to match.
 */
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.Meps.PubMedia.Metadata;
using Bradano.RenreRix.Services.PubMedia;

namespace Bradano.RenreRix.Forms.ViewModels.Media
{
    public static class ReferencedMarkersEx
    {
        public static bool IncludesReference(this Extract extract, IMarker marker)
        {
            // A marker with no paragraph id never matches any extract.
            if (!marker.MepsParagraphId.HasValue)
            {
                return false;
            }

            var paragraph = (int)marker.MepsParagraphId.GetValueOrDefault();

            return IsIncludedInReference(paragraph, extract);
        }

        public static bool IncludesReference(this Extract extract, PubMediaParagraphId paragraph)
        {
            return IsIncludedInReference((int)paragraph, extract);
        }

        public static bool IncludesReference(this Extract extract, MepsDocumentId document, ParagraphIndex paragraph)
        {
            // The document id is compared first, so a matching paragraph number in a different
            // document returns false.
            return (int)extract.RefMepsDocumentId == (int)document && IsIncludedInReference((int)paragraph, extract);
        }

        public static bool IncludesReference(this InternalLink link, MepsDocumentId document, ParagraphIndex paragraph)
        {
            return (int)link.MepsDocumentId == (int)document && IsIncludedInReference((int)paragraph, link.BeginParagraphOrdinal, link.EndParagraphOrdinal);
        }

        public static bool IncludesReference(this BibleChapterCitation range, PubMediaVerseNumber verseNumber)
        {
            // Both ends are inclusive. For a range of 3 to 5, verse 5 is included and verse 6 is
            // not.
            return (int)verseNumber >= (int)range.FirstVerseNumber && (int)verseNumber <= (int)range.LastVerseNumber;
        }

        /// <summary>
        /// A null bound leaves that side open. With first null and last 10, verse 4 is included and
        /// verse 11 is excluded.
        /// </summary>
        public static bool IncludesReference(this BibleVerseId targetVerse, int? rangeFirstVerseId, int? rangeLastVerseId)
        {
            if (rangeFirstVerseId.HasValue &&
                (int)targetVerse < rangeFirstVerseId.GetValueOrDefault())
            {
                return false;
            }

            if (rangeLastVerseId.HasValue &&
                (int)targetVerse > rangeLastVerseId.GetValueOrDefault())
            {
                return false;
            }
            return true;
        }

        static bool IsIncludedInReference(int paragraph, Extract extract)
        {
            return IsIncludedInReference(paragraph, extract.RefBeginParagraphOrdinal, extract.RefEndParagraphOrdinal);
        }

        /// <summary>
        /// A missing begin means the whole range matches, even if an end is set: begin null with
        /// end 5 still accepts paragraph 9. With begin 4 and end null, paragraph 3 is rejected and
        /// paragraph 9 is accepted.
        /// </summary>
        static bool IsIncludedInReference(int paragraph, int? beginParagraph, int? endParagraph)
        {
            if (!beginParagraph.HasValue)
            {
                return true;
            }

            if (paragraph < beginParagraph.GetValueOrDefault())
            {
                return false;
            }

            if (!endParagraph.HasValue)
            {
                return true;
            }

            return paragraph <= endParagraph.GetValueOrDefault();
        }
    }
}
