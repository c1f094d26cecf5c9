/*
 * Builds finder links with FinderUriGenerator for each kind of identifier and reads them back with
 * FinderUriParser, checking that the type and key fields survive. The second test parses
 * hand-written links to show how the link source is chosen and that malformed or empty queries
 * give null instead of an exception.
 */
using System;
using Bradano.Meps.FinderUriGenerator;
using Bradano.Meps.FinderUriGenerator.Data;
using Bradano.Meps.FinderUriGenerator.Identifiers;
using Xunit;

namespace Bradano.RenreRix.Tests
{
    public class FinderLinkTests
    {
        [Fact]
        public void EachIdentifierKindRoundTrips()
        {
            var pub = FinderUriParser.GetIdentifier(FinderUriGenerator.CreateFinderUri(PublicationIdentifier.CreatePeriodicalIdentifier("E", "w", 20150400)));
            // The link carries the year code in the symbol and the issue without its trailing "00".
            Assert.Equal((FinderLinkType.Publication, "E", "w15", 201504, FinderLinkSource.RENVINIA), (pub.Type, pub.LanguageSymbol, pub.PubSymbol, pub.IssueTagNumber.Value, pub.Source.Value));

            // The second argument is the start paragraph, which is read back as 7.
            var doc = FinderUriParser.GetIdentifier(FinderUriGenerator.CreateFinderUri(new DocumentIdentifier("E", 1102015), 7));
            Assert.Equal((FinderLinkType.Document, 1102015, 7), (doc.Type, doc.DocumentId.Value, doc.StartParagraph.Value));

            var book = FinderUriParser.GetIdentifier(FinderUriGenerator.CreateFinderUri(new BibleBookIdentifier("E", "nwt", 43)));
            Assert.Equal((FinderLinkType.BibleBook, "nwt", 43), (book.Type, book.PubSymbol, book.Book.Value));

            // A range citation keeps its start and end verse locations separately.
            var verses = FinderUriParser.GetIdentifier(FinderUriGenerator.CreateFinderUri(BibleCitationIdentifier.CreateRangeCitation(
                "nwt", "E", BibleLocation.MakeVerseLocation(43, 3, 16), BibleLocation.MakeVerseLocation(43, 3, 18))));
            Assert.Equal(FinderLinkType.Range, verses.Type);
            Assert.Equal(BibleLocation.MakeVerseLocation(43, 3, 16), verses.StartBibleLocation);
            Assert.Equal(BibleLocation.MakeVerseLocation(43, 3, 18), verses.EndBibleLocation);

            // The builder is cast to the identifier before a link is made from it.
            var media = FinderUriParser.GetIdentifier(FinderUriGenerator.CreateFinderUri(
                (MediaIdentifier)new MediaIdentifier.Builder { LanguageSymbol = "E", DocumentId = 502013, MediaType = MediaType.Video }));
            Assert.Equal(FinderLinkType.Media, media.Type);
            Assert.Contains("502013", media.LanguageAgnosticNaturalKey);

            var daily = FinderUriParser.GetIdentifier(FinderUriGenerator.CreateFinderUri(DailyTextIdentifier.Create(20261214, "E")));
            var meeting = FinderUriParser.GetIdentifier(FinderUriGenerator.CreateFinderUri(MeetingIdentifier.Create(20261214, "E")));
            Assert.Equal((FinderLinkType.DailyText, FinderLinkType.MeetingPage), (daily.Type, meeting.Type));
            // The meeting link's date reads back as the same day it was created with.
            Assert.Equal(new DateTime(2026, 12, 14), meeting.Date);
        }

        [Fact]
        public void SourcesAndBadInput()
        {
            // A "wol" source type gives the related source. Without a source type, the link counts
            // as non-specific.
            Assert.Equal(FinderLinkSource.JWORG_WOL_Related,
                FinderUriParser.GetIdentifier(new Uri("https://www.publisher.example/finder?srcid=share&srctype=wol&wtlocale=E&docid=1")).Source);
            Assert.Equal(FinderLinkSource.JWORG_NonSpecific,
                FinderUriParser.GetIdentifier(new Uri("https://www.publisher.example/finder?srcid=share&wtlocale=E&docid=1")).Source);
            // A bible block of the right length that is not numeric gives no link instead of throwing.
            Assert.Null(FinderUriParser.GetIdentifier(new Uri("https://www.publisher.example/finder?wtlocale=E&bible=4300x016")));
            // A link with no query at all gives null.
            Assert.Null(FinderUriParser.GetIdentifier(new Uri("https://www.publisher.example/finder")));
        }
    }
}
