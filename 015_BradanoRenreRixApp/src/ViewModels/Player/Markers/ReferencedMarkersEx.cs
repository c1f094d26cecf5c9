/*
 * Extension methods that decide whether a marker, paragraph or verse falls within a referenced
 * range of an extract, internal link or Bible chapter citation. All paragraph checks go through
 * one private helper, which treats a missing begin or end bound as open. The overloads that take a
 * document ID require it to match before the paragraph is checked.
 */
using JetBrains.Annotations;
using Bradano.RenreRix.Services.PubMedia;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.Meps.PubMedia.Metadata;

namespace Bradano.RenreRix.App.ViewModels.Player.Markers
{
  public static class ReferencedMarkersEx
  {
    /// <summary>
    /// A marker without a paragraph ID is never counted as included.
    /// </summary>
    public static bool IncludesReference(
      this Extract extract, IMarker marker)
    {
      int? mepsParagraphId = marker.MepsParagraphId;
      if (!mepsParagraphId.HasValue)
        return false;
      return IsIncludedInReference(mepsParagraphId.GetValueOrDefault(), extract);
    }

    public static bool IncludesReference(
      this Extract extract, PubMediaParagraphId paragraph)
    {
      return IsIncludedInReference((int) paragraph, extract);
    }

    public static bool IncludesReference(
      this Extract extract, MepsDocumentId document, ParagraphIndex paragraph)
    {
      // The document must match first; a paragraph in another document is rejected even if its
      // number lies within the range.
      return extract.RefMepsDocumentId == document && IsIncludedInReference((int) paragraph, extract);
    }

    public static bool IncludesReference(
      this InternalLink link, MepsDocumentId document, ParagraphIndex paragraph)
    {
      return link.MepsDocumentId == document && IsIncludedInReference((int) paragraph, link.BeginParagraphOrdinal,
               link.EndParagraphOrdinal);
    }

    /// <summary>
    /// Both ends are inclusive; for example, a citation of verses 3 to 5 includes 3, 4 and 5 but
    /// not 6.
    /// </summary>
    public static bool IncludesReference(
      [NotNull] this BibleChapterCitation range, PubMediaVerseNumber verseNumber)
    {
      if (verseNumber < (int) range.FirstVerseNumber)
        return false;
      return verseNumber <= (int) range.LastVerseNumber;
    }

    /// <summary>
    /// A missing bound leaves that side open, so with both bounds null every verse is included.
    /// </summary>
    public static bool IncludesReference(
      this BibleVerseId targetVerse, int? rangeFirstVerseId, int? rangeLastVerseId)
    {
      if (rangeFirstVerseId.HasValue && (int) targetVerse < rangeFirstVerseId.GetValueOrDefault() ||
          rangeLastVerseId.HasValue && (int) targetVerse > rangeLastVerseId.GetValueOrDefault())
        return false;
      return true;
    }

    private static bool IsIncludedInReference(int paragraph, Extract extract)
    {
      return IsIncludedInReference(paragraph, extract.RefBeginParagraphOrdinal, extract.RefEndParagraphOrdinal);
    }

    /// <summary>
    /// For example, with begin 2 and no end, paragraph 7 is included and paragraph 1 is not; with
    /// both bounds null, every paragraph is included.
    /// </summary>
    private static bool IsIncludedInReference(
      int paragraph, int? beginParagraph, int? endParagraph)
    {
      if (beginParagraph.HasValue && paragraph < beginParagraph.GetValueOrDefault())
        return false;
      return !endParagraph.HasValue || paragraph <= endParagraph.GetValueOrDefault();
    }
  }
}
