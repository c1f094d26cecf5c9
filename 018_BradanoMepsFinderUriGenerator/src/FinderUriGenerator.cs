using System;
using System.Linq;
using Bradano.Meps.FinderUriGenerator.Identifiers;
using Validation;

namespace Bradano.Meps.FinderUriGenerator
{
    public class FinderUriGenerator
    {
        /// <summary>
        /// Every generated link starts with this prefix, so its query string ends in '&amp;' and
        /// later fragments can be appended directly.
        /// </summary>
        private const string BaseUrlJworg = "https://www.publisher.example/finder?srcid=jwlshare&";

        /// <summary>
        /// Two-digit year codes taken from an issue tag; only when one of these matches is the "wp"
        /// key symbol shortened to "w" in the pub fragment.
        /// </summary>
        private static readonly string[] ShortIssueKeyCodes = { "08", "09", "10", "11", "12", "13", "14", "15" };

        /// <summary>
        /// Creates a finder URI from the passed in identifier.
        /// </summary>
        /// <param name="identifier">See <see cref="MediaIdentifier" /> documentation for details on how to construct a valid media
        /// identifier</param>
        public static Uri CreateFinderUri(MediaIdentifier identifier)
        {
            Requires.NotNull(identifier, nameof(identifier));

            // This path does not add "&prefer=lang", unlike every other overload, so media links
            // carry only the locale and the lank fragment.
            return new Uri(BaseUrlJworg + "wtlocale=" + identifier.LanguageSymbol + GetMediaItemFragment(identifier));
        }

        /// <summary>
        /// Creates a finder URI from the passed in identifier.
        /// </summary>
        /// <param name="identifier">See <see cref="PublicationIdentifier" /> documentation for details on how to construct a valid
        /// publication identifier.</param>
        public static Uri CreateFinderUri(PublicationIdentifier identifier)
        {
            Requires.NotNull(identifier, nameof(identifier));

            return new Uri(GetPublicationLanguageFragments(identifier.LanguageSymbol) +
                           GetPublicationSymbolFragment(identifier) +
                           GetPublicationIssueFragment(identifier));
        }

        /// <summary>
        /// Creates a Bible book finder uri from the passed in identifier.
        /// </summary>
        /// <param name="identifier">See <see cref="BibleBookIdentifier" /> documentation for details on how to construct a valid
        /// Bible book identifier.</param>
        public static Uri CreateFinderUri(BibleBookIdentifier identifier)
        {
            Requires.NotNull(identifier, nameof(identifier));

            return new Uri($"{GetPublicationLanguageFragments(identifier.LanguageSymbol)}&pub={identifier.PubSymbol}&book={identifier.BookNumber}");
        }

        /// <summary>
        /// Creates a paragraph or document finder uri from the passed in identifier.
        /// </summary>
        /// <param name="identifier">See <see cref="DocumentIdentifier" /> documentation for details on how to construct a valid
        /// document identifier.</param>
        /// <param name="paragraphId">The optional paragraph within the document.</param>
        public static Uri CreateFinderUri(DocumentIdentifier identifier, int? paragraphId = null)
        {
            Requires.NotNull(identifier, nameof(identifier));
            // The paragraph fragment is omitted entirely when no paragraph is given, so the link
            // points to the whole document.
            string paragraphFragment = paragraphId.HasValue ? $"&par={paragraphId}" : string.Empty;

            return new Uri($"{GetPublicationLanguageFragments(identifier.LanguageSymbol)}&docid={identifier.DocumentId}{paragraphFragment}");
        }

        /// <summary>
        /// Creates a finder uri from a Bible verse or chapter.
        /// </summary>
        /// <param name="identifier">See <see cref="BibleCitationIdentifier" /> documentation for details on how to construct a valid
        /// Bible citation identifier.</param>
        public static Uri CreateFinderUri(BibleCitationIdentifier identifier)
        {
            Requires.NotNull(identifier, nameof(identifier));

            // A null key symbol leaves the pub parameter out rather than writing "&pub=" with an
            // empty value.
            string key = identifier.KeySymbol == null ? "" : "&pub=" + identifier.KeySymbol;

            return new Uri(
                GetPublicationLanguageFragments(identifier.LanguageSymbol)
                + "&bible="
                + GetVerseRange(identifier)
                + key);
        }

        /// <summary>
        /// Create a finder uri to the Daily Text publication.
        /// </summary>
        /// <param name="identifier">See <see cref="DailyTextIdentifier" /> documentation for details on how to construct a valid
        /// Daily Text identifier.</param>
        public static Uri CreateFinderUri(DailyTextIdentifier identifier)
        {
            Requires.NotNull(identifier, nameof(identifier));

            return new Uri($"{GetPublicationLanguageFragments(identifier.LanguageSymbol)}&alias=daily-text&date={identifier.DateStamp}");
        }

        /// <summary>
        /// Create a finder uri to the meeting page.
        /// </summary>
        /// <param name="identifier">See <see cref="MeetingIdentifier" /> documentation for details on how to construct a valid meeting
        /// identifier.</param>
        public static Uri CreateFinderUri(MeetingIdentifier identifier)
        {
            Requires.NotNull(identifier, nameof(identifier));


            return new Uri($"{GetPublicationLanguageFragments(identifier.LanguageSymbol)}&alias=meetings&date={identifier.DateStamp}");
        }

        /// <summary>
        /// Builds the bible parameter as BBCCCVVV blocks: two digits of book, three of chapter,
        /// three of verse. For example, book 1, chapter 2, verse 3 gives "01002003".
        /// </summary>
        private static string GetVerseRange(BibleCitationIdentifier identifier)
        {
            // A whole-chapter location has no verse, so the start block uses verse 000.
            string GetStartingParameter(BibleLocation verse)
            {
                return verse.Book.ToString("00")
                       + verse.Chapter.ToString("000")
                       + verse.Verse.GetValueOrDefault().ToString("000");
            }

            // A whole-chapter location ends at verse 999, marking the end of the chapter. For
            // example, book 43, chapter 3 ends as "43003999".
            string GetEndingParameter(BibleLocation verse)
            {
                string part1 = verse.Book.ToString("00");
                string part2 = verse.Chapter.ToString("000");

                int lastPart =
                    (verse.Verse.HasValue) ? verse.Verse.GetValueOrDefault() : 999;

                string ending = lastPart.ToString("000");
                return part1 + part2 + ending;
            }

            // A single location or a range whose ends are equal is written as one block, except a
            // whole chapter, which becomes "…000-…999" so the parser can read it back as a chapter
            // range.
            if (identifier.EndLocation == null || identifier.StartLocation.Equals(identifier.EndLocation))
            {
                return (identifier.StartLocation.IsWholeChapter)
                    ? GetStartingParameter(identifier.StartLocation) + "-" + GetEndingParameter(identifier.StartLocation)
                    : GetStartingParameter(identifier.StartLocation) + "";
            }
            else
            {
                return GetStartingParameter(identifier.StartLocation) + "-"
                       + GetEndingParameter(identifier.EndLocation);
            }
        }

        private static string GetPublicationSymbolFragment(PublicationIdentifier publicationIdentifier)
        {
            // Only periodicals with an issue tag of four or more digits get a year code.
            // Characters 3 and 4 of the tag are appended to the key symbol; for example, tag
            // 20150115 gives "15".
            if (publicationIdentifier.IsPeriodical && publicationIdentifier.IssueTagNumber > 999)
            {
                var issueYearCode = publicationIdentifier.IssueTagNumber.ToString().Substring(2, 2);
                var keySymbol = (publicationIdentifier.KeySymbol == "wp" && ShortIssueKeyCodes.Contains(issueYearCode)) ? "w" : publicationIdentifier.KeySymbol;
                return "&pub=" + keySymbol + issueYearCode;
            }

            return "&pub=" + publicationIdentifier.KeySymbol;
        }

        private static string GetPublicationLanguageFragments(string languageSymbol)
        {
            return $"{BaseUrlJworg}wtlocale={languageSymbol}&prefer=lang";
        }

        private static string GetPublicationIssueFragment(PublicationIdentifier identifier)
        {
            // Non-periodicals have no issue tag, so no issue parameter is written.
            if (!identifier.IsPeriodical)
            {
                return string.Empty;
            }

            string issueTagNumberString = identifier.IssueTagNumber.ToString();
            // An eight-digit tag ending in "00" loses those two digits. For example, 20150100
            // becomes "201501", while 20150115 is kept as it is.
            string issueTagNumberFragment = issueTagNumberString.Length == 8 && issueTagNumberString.Substring(issueTagNumberString.Length - 2) == "00" ? issueTagNumberString.Substring(0, issueTagNumberString.Length - 2) : issueTagNumberString;
            return "&issue=" + issueTagNumberFragment;
        }

        private static string GetMediaItemFragment(MediaIdentifier mediaIdentifier)
        {
            // Any media type other than Audio is written as VIDEO.
            string mediaTypeFragment = mediaIdentifier.MediaType == MediaType.Audio ? "AUDIO" : "VIDEO";

            string targetFragment;
            // A document id takes precedence over key symbol and issue; the link is built from the
            // document id and track only.
            if (mediaIdentifier.DocumentId != null)
            {
                return $"&lank=docid-{mediaIdentifier.DocumentId}_{mediaIdentifier.Track}_{mediaTypeFragment}";
            }
            if (mediaIdentifier.IssueTagNumber != null)
            {
                var issueFragmentNumberString = mediaIdentifier.IssueTagNumber.ToString();
                // Uses the same trailing "00" trimming as the publication issue fragment, so issue
                // values match across both link kinds.
                string issueTagNumberFragment = issueFragmentNumberString.Length == 8 && issueFragmentNumberString.Substring(issueFragmentNumberString.Length - 2) == "00" ? issueFragmentNumberString.Substring(0, issueFragmentNumberString.Length - 2) : issueFragmentNumberString;
                targetFragment = $"{issueTagNumberFragment}_{mediaIdentifier.Track}";
            }
            else
            {
                // With no issue, a missing track or a track of -1 is written as "x".
                targetFragment = mediaIdentifier.Track != null && mediaIdentifier.Track != -1
                    ? mediaIdentifier.Track.ToString()
                    : "x";
            }

            return $"&lank=pub-{mediaIdentifier.KeySymbol}_{targetFragment}_{mediaTypeFragment}";
        }
    }
}
