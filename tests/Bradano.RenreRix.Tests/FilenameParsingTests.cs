/*
 * Checks FilenameParser on names built from a publication symbol and on names built from a
 * document id, reading fields such as book, language, track, resolution and issue. It also checks
 * the names it must reject and that names differing only in case parse to equal, equally hashed
 * results.
 */
using Bradano.Meps.FilenameParsing;
using Xunit;

namespace Bradano.RenreRix.Tests
{
    public class FilenameParsingTests
    {
        [Fact]
        public void ParsesBothGrammars()
        {
            // "43" with "Joh", track "03" read as 3, and "r720P" read as a resolution of 720.
            Assert.True(FilenameParser.TryParse("nwt_43_Joh_E_03_r720P.mp4", out var bible));
            Assert.True(bible.IsBibleBook && bible.IsVideo && bible.IsPubSymbolBased);
            Assert.Equal(("nwt", 43, "Joh", "E", 3, 720), (bible.PubSymbol, bible.BibleBookNum, bible.BibleBookAbbr, bible.LangCode, bible.TrackNum.Value, bible.Resolution));

            // A six-digit issue is read as the issue date, and its tag number is that date
            // followed by "00".
            Assert.True(FilenameParser.TryParse("w_E_201504_05.mp3", out var issue));
            Assert.True(issue.IsAudio && issue.IsPeriodical);
            Assert.Equal((201504, 20150400), (issue.IssueDate, issue.IssueTagNumber));

            Assert.True(FilenameParser.TryParse("1102015_univ_cnt_1_r480P.mp4", out var doc));
            Assert.True(doc.IsDocIdBased && doc.IsContentFile && !doc.IsVernacular);
            Assert.Equal((1102015, "univ", 480), (doc.MepsDocumentId, doc.LangGroup, doc.Resolution));
        }

        [Fact]
        public void RejectsNamesThatBreakTheRules()
        {
            // Wrong book abbreviation for the number; a content file by symbol; a doc video that is not content.
            Assert.False(FilenameParser.TryParse("nwt_43_Mt_E_03.mp4", out _));
            Assert.False(FilenameParser.TryParse("sjj_E_cnt_1.mp4", out _));
            // A rejected name leaves the out value null.
            Assert.False(FilenameParser.TryParse("1102015_E_1.mp4", out var none));
            Assert.Null(none);
            // An empty name throws instead of returning false.
            Assert.Throws<System.ArgumentException>(() => FilenameParser.TryParse("", out _));
        }

        [Fact]
        public void EqualNamesDifferingInCaseHashAlike()
        {
            // The return values are ignored, because the test compares only the two parsed
            // results.
            FilenameParser.TryParse("NWT_E.mp3", out var upper);
            FilenameParser.TryParse("nwt_E.mp3", out var lower);
            Assert.Equal(upper, lower);
            Assert.Equal(upper.GetHashCode(), lower.GetHashCode());
        }
    }
}
