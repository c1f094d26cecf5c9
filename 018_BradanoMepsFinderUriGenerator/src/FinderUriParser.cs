/*
 * Reads a finder link's query string and returns link data for the first link shape whose keys are
 * present. The shapes are tried in a fixed order: legacy item, chapter or docid-with-book links,
 * then lank media links, docid documents, alias-and-date pages, Bible books, Bible verse ranges
 * and finally plain publications. Once an earlier shape matches, keys for later shapes are
 * ignored. Helpers read the link source, decode eight-digit Bible location blocks and strip a dash
 * from issue tags, and input that cannot be parsed mostly gives null rather than an exception.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Web;
using Validation;
using Bradano.Meps.FinderUriGenerator.Data;
using Bradano.Meps.FinderUriGenerator.Identifiers;

namespace Bradano.Meps.FinderUriGenerator
{
    public class FinderUriParser
    {
        private const string FINDER_LINK_SOURCE_RENVINIA = "jwlshare";
        private const string FINDER_LINK_SOURCE_JWORG = "share";
        private const string FINDER_LINK_SOURCE_WOL = "wol";
        private const string FINDER_LINK_ALIAS_MEETING_PAGE = "meetings";
        private const string FINDER_LINK_ALIAS_DAILY_TEXT = "daily-text";

        public static FinderLinkData GetIdentifier(Uri uri)
        {
            NameValueCollection queryValues = HttpUtility.ParseQueryString(uri.Query);
            // A query with no named keys gives null before any other check.
            if (!queryValues.HasKeys())
            {
                return null;
            }

            // wtlocale wins over applanguage; when both are absent the language is passed on as
            // null.
            string language = queryValues["wtlocale"] ?? queryValues["applanguage"];
            FinderLinkSource? source = GetFinderLinkSource(queryValues);

            // Because && binds tighter than ||, this path is taken when item or chapter is
            // present, or when docid and book both are; a link with chapter but no docid therefore
            // ends in null there and never reaches the later checks.
            if (queryValues["item"] != null || queryValues["chapter"] != null || queryValues["docid"] != null && queryValues["book"] != null)
            {
                return GetIdentifierFromLegacyLink(language, queryValues, source);
            }

            string lank = queryValues["lank"];
            if (!string.IsNullOrEmpty(lank))
            {
                return FinderLinkData.CreateMediaData(language, lank, source);
            }

            string docidValues = queryValues["docid"];
            // A docid that is not an int skips the document path, so the alias, book, bible and
            // pub checks still run.
            if (!string.IsNullOrEmpty(docidValues) && Int32.TryParse(docidValues, out var docid))
            {
                string par = queryValues["par"];
                if (string.IsNullOrEmpty(par))
                {
                    return FinderLinkData.CreateDocumentData(language, source, docid, null, null);
                }

                // "12" gives paragraph 12 alone and "12-15" gives 12 to 15; "12-x" and "1-2-3"
                // keep only 12, and a non-numeric first part drops the paragraph.
                string[] partsMaybe = par.Split('-');
                if (partsMaybe.Length == 0 || !Int32.TryParse(partsMaybe[0], out var paragraphId)) return FinderLinkData.CreateDocumentData(language, source, docid, null, null);

                if (partsMaybe.Length != 2 || !Int32.TryParse(partsMaybe[1], out var paragraphId2))
                {
                    return FinderLinkData.CreateDocumentData(language, source, docid, paragraphId, null);
                }

                return FinderLinkData.CreateDocumentData(language, source, docid, paragraphId, paragraphId2);
            }

            string alias = queryValues["alias"];
            string dateStamp = queryValues["date"];

            // Once both alias and date are present the method returns inside this block, so a pub
            // or bible in the same link is ignored.
            if (alias != null && dateStamp != null)
            {
                string finalStamp = dateStamp;
                try
                {
                    // The date must match yyyyMMdd exactly, for example 20240131; the catch turns
                    // a bad date, or any exception from the create calls, into null, as the
                    // default case does for an unknown alias.
                    var dateTime = DateTime.ParseExact(finalStamp, "yyyyMMdd", CultureInfo.InvariantCulture);
                    switch (alias)
                    {
                        case FINDER_LINK_ALIAS_MEETING_PAGE:
                            return FinderLinkData.CreateMeetingPageData(dateTime, language, source);
                        case FINDER_LINK_ALIAS_DAILY_TEXT:
                            return FinderLinkData.CreateDailyTextData(dateTime, language, source);
                        default:
                            return null;
                    }
                }
                catch (Exception)
                {
                    return null;
                }
            }

            string pub = queryValues["pub"];
            string book = queryValues["book"];
            string bible = queryValues["bible"];
            string issue = queryValues["issue"];

            // A book that parses as an int wins over bible and issue, and pub may be null here.
            if (!string.IsNullOrEmpty(book) && Int32.TryParse(book, out int bookIndex))
            {
                return FinderLinkData.CreateBibleBookData(language, source, pub, bookIndex);
            }

            if (!string.IsNullOrEmpty(bible))
            {
                // "01001001-01001005" gives a start and an end; an end that fails to decode, or a
                // third part, leaves a start-only citation, while a bad start gives null.
                var parts = bible.Split('-');
                if (parts == null || parts.Length == 0)
                {
                    return null;
                }

                BibleLocation start = GetBibleLocation(parts[0]);
                if (start == null)
                {
                    return null;
                }

                if (parts.Length == 2)
                {
                    BibleLocation end = GetBibleLocation(parts[1]);
                    if (end != null)
                    {
                        return FinderLinkData.CreateBibleChapterData(language, source, pub, start, end);
                    }
                }

                return FinderLinkData.CreateBibleChapterData(language, source, pub, start, null);
            }

            if (string.IsNullOrEmpty(pub))
            {
                return null;
            }

            // An issue that does not parse still yields publication data, only without an issue
            // tag.
            if (!string.IsNullOrEmpty(issue) && TryParseIssueTag(issue, out int issueTag))
            {
                return FinderLinkData.CreatePublicationData(language, source, pub, issueTag);
            }

            return FinderLinkData.CreatePublicationData(language, source, pub, null);
        }

        private static FinderLinkSource? GetFinderLinkSource(NameValueCollection values)
        {
            // srcid "jwlshare" gives RENVINIA; "share" gives JWORG_WOL_Related when srctype is
            // "wol" and JWORG_NonSpecific otherwise, including when srctype is missing; any other
            // or absent srcid gives null. The comparisons are case-sensitive.
            string source = values["srcid"];
            if (source == null)
            {
                return null;
            }

            if (source.Equals(FINDER_LINK_SOURCE_RENVINIA))
            {
                return FinderLinkSource.RENVINIA;
            }

            if (!source.Equals(FINDER_LINK_SOURCE_JWORG))
            {
                return null;
            }

            string type = values["srctype"];

            if (type == null)
            {
                return FinderLinkSource.JWORG_NonSpecific;
            }

            return type.Equals(FINDER_LINK_SOURCE_WOL) ? FinderLinkSource.JWORG_WOL_Related : FinderLinkSource.JWORG_NonSpecific;


        }

        private static BibleLocation GetBibleLocation(string location)
        {
            // A seven-digit block not starting with 0 gets a leading 0, so "1001001" becomes
            // "01001001"; a seven-digit block that does start with 0 stays seven long and is
            // rejected.
            string loc = location.Length == 7 && location.StartsWith("0") == false ? "0" + location : location;

            // A block that is not eight digits long gives null, as other bad input does.
            if (loc.Length != 8 || !Int32.TryParse(loc, NumberStyles.None, CultureInfo.InvariantCulture, out _))
            {
                return null;
            }

            // Two digits for the book, then three for the chapter and three for the verse:
            // "40005016" is book 40, chapter 5, verse 16.
            var book = Int32.Parse(loc.Substring(0, 2));
            var chapter = Int32.Parse(loc.Substring(2, 3));
            var verse = Int32.Parse(loc.Substring(5));
            // Chapter 0 or 999 gives null, and verse 0 or 999 makes a whole-chapter location, so
            // "40005000" and "40005999" both mean book 40, chapter 5.
            return chapter == 0 || chapter == 999
                ? null
                : verse == 0 || verse == 999
                    ? BibleLocation.MakeChapterLocation(book, chapter)
                    : BibleLocation.MakeVerseLocation(book, chapter, verse);
        }

        private static bool TryParseIssueTag(string issueString, out int issueTag)
        {
            // Only the first dash is removed: "2023-01" becomes "202301", while a value with two
            // dashes still fails to parse.
            int dashIndex = issueString.IndexOf('-');
            if (dashIndex >= 0)
            {
                issueString = issueString.Remove(dashIndex, 1);
            }

            return Int32.TryParse(issueString, out issueTag);
        }

        /// <summary>
        /// item alone is enough for media data. Otherwise docid and book must both parse as ints,
        /// or the result is null, and chapter then chooses between book data and whole-chapter
        /// data, with docid's number passed where the other paths pass the pub string.
        /// </summary>
        private static FinderLinkData GetIdentifierFromLegacyLink(string language, NameValueCollection parameters, FinderLinkSource? source)
        {
            string itemString = parameters["item"];
            if (!string.IsNullOrEmpty(itemString))
            {
                return FinderLinkData.CreateMediaData(language, itemString, source);
            }

            string textPubString = parameters["docid"];
            if (string.IsNullOrEmpty(textPubString) || !Int32.TryParse(textPubString, out int textPub))
            {
                return null;
            }

            string bookString = parameters["book"];
            if (string.IsNullOrEmpty(bookString) || !Int32.TryParse(bookString, out int book))
            {
                return null;
            }

            string chapterString = parameters["chapter"];
            if (string.IsNullOrEmpty(chapterString) || !Int32.TryParse(chapterString, out int chapter))
            {
                return FinderLinkData.CreateBibleBookData(language, source, textPub, book);
            }

            return FinderLinkData.CreateBibleChapterData(language, source, textPub, BibleLocation.MakeChapterLocation(book, chapter), null);
        }
    }
}
