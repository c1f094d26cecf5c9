/*
 * Parses a media or publication filename into typed fields with one of two regular expressions:
 * one for names that start with a letter (publication symbol) and one for names that start with
 * digits (document ID). The constructor copies regex groups into properties and runs
 * ModifyLanguageInfo before IdentifyMediaType. It runs the validation steps last because they read
 * the flags those two set. Every failure throws ArgumentException, which FilenameParser turns into
 * a false result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Bradano.Meps.FilenameParsing
{
    public class FilenameInfo
    {
        /// <summary>
        /// Extensions that make IdentifyMediaType set IsImage; matched exactly against the
        /// lowercased FileFormat.
        /// </summary>
        private static readonly string[] ImageFileFormats = { "gif", "jpeg", "jpg", "png", "svg" };

        /// <summary>
        /// Maps book number to the abbreviation the symbol segment must equal. ValidatePubBased
        /// rejects book 40 unless that segment is exactly "Mt", compared case-sensitively.
        /// </summary>
        private static readonly Dictionary<int, string> BibleBookAbbrs = new Dictionary<int, string>()
        {
            {1, "Ge"}, {2, "Ex"}, {3, "Le"}, {4, "Nu"}, {5, "De"}, {6, "Jos"}, {7, "Jg"}, {8, "Ru"}, {9, "1Sa"},
            {10, "2Sa"}, {11, "1Ki"}, {12, "2Ki"}, {13, "1Ch"}, {14, "2Ch"}, {15, "Ezr"}, {16, "Ne"}, {17, "Es"},
            {18, "Job"}, {19, "Ps"}, {20, "Pr"}, {21, "Ec"}, {22, "Ca"}, {23, "Isa"}, {24, "Jer"}, {25, "La"},
            {26, "Eze"}, {27, "Da"}, {28, "Ho"}, {29, "Joe"}, {30, "Am"}, {31, "Ob"}, {32, "Jon"}, {33, "Mic"},
            {34, "Na"}, {35, "Hab"}, {36, "Zep"}, {37, "Hag"}, {38, "Zec"}, {39, "Mal"}, {40, "Mt"}, {41, "Mr"},
            {42, "Lu"}, {43, "Joh"}, {44, "Ac"}, {45, "Ro"}, {46, "1Co"}, {47, "2Co"}, {48, "Ga"}, {49, "Eph"},
            {50, "Php"}, {51, "Col"}, {52, "1Th"}, {53, "2Th"}, {54, "1Ti"}, {55, "2Ti"}, {56, "Tit"}, {57, "Phm"},
            {58, "Heb"}, {59, "Jas"}, {60, "1Pe"}, {61, "2Pe"}, {62, "1Jo"}, {63, "2Jo"}, {64, "3Jo"}, {65, "Jude"},
            {66, "Re"}
        };

        /// <summary>
        /// Checked only when the format is not mp3, so a file is never both audio and video.
        /// </summary>
        private static readonly string[] VideoFileFormats = { "m4v", "mp4", "3gp" };
        /// <summary>
        /// ImageType value that marks a content file: rejected in symbol-based names, and it
        /// requires a track number in ValidateAll.
        /// </summary>
        private const string ContentType = "cnt";

        /// <summary>
        /// Starts true and is cleared only by ModifyLanguageInfo when the language segment is four
        /// letters.
        /// </summary>
        public bool IsVernacular { get; private set; } = true;

        internal FilenameInfo(string filename)
        {
            // Shared by every rejection path below, so callers cannot tell which check failed.
            var parseError = $"Could not parse {filename} to publisher.example specifications";
            // Only the first character is tested; any name not starting with a letter falls to
            // DocPatterns, which needs leading digits.
            if (Patterns.IsPubBased.Match(filename).Success)
            {
                var match = Patterns.PubPatterns.Match(filename);
                if (!match.Success)
                {
                    throw new ArgumentException(parseError);
                }

                // Optional groups that did not take part yield an empty Value; GetValueOrNull
                // turns that into null, so absent segments read as null rather than "".
                ArchiveFormat = GetValueOrNull(match.Groups[Patterns.PubPatternGroups[nameof(ArchiveFormat)]])?.ToLower();
                BibleTranslation = GetValueOrNull(match.Groups[Patterns.PubPatternGroups[nameof(BibleTranslation)]]);
                int bookNum;
                // An empty group fails TryParse and leaves BibleBookNum at 0, which later means
                // the name is not a Bible book.
                if (int.TryParse(match.Groups[Patterns.PubPatternGroups[nameof(BibleBookNum)]].Value, out bookNum))
                {
                    BibleBookNum = bookNum;
                }
                Edition = GetValueOrNull(match.Groups[Patterns.PubPatternGroups[nameof(Edition)]]);
                FileFormat = GetValueOrNull(match.Groups[Patterns.PubPatternGroups[nameof(FileFormat)]])?.ToLower();
                // Group 0 is the whole match; both patterns are anchored, so this equals the
                // input.
                Filename = match.Groups[0].Value;
                Format = GetValueOrNull(match.Groups[Patterns.PubPatternGroups[nameof(Format)]]);
                ImageSize = GetValueOrNull(match.Groups[Patterns.PubPatternGroups[nameof(ImageSize)]]);
                ImageType = GetValueOrNull(match.Groups[Patterns.PubPatternGroups[nameof(ImageType)]]);
                var issueDate = GetValueOrNull(match.Groups[Patterns.PubPatternGroups[nameof(IssueDate)]]);
                if (!string.IsNullOrEmpty(issueDate))
                {
                    // The date group is 6 to 8 digits, so int.Parse cannot overflow. "201901"
                    // gives IssueDate 201901 and IssueTagNumber 20190100; "20190115" gives
                    // 20190115 for both.
                    IssueDate = int.Parse(issueDate);
                    if (issueDate.Length == 6)
                    {
                        issueDate += "00"; // because yyyyMM doesn't indicate type safely
                    }
                    IssueTagNumber = int.Parse(issueDate);
                }
                LangCode = GetValueOrNull(match.Groups[Patterns.PubPatternGroups[nameof(LangCode)]])?.ToUpper();
                PubSymbol = GetValueOrNull(match.Groups[Patterns.PubPatternGroups[nameof(PubSymbol)]]);
                int resolution;
                if (int.TryParse(match.Groups[Patterns.PubPatternGroups[nameof(Resolution)]].Value, out resolution))
                {
                    Resolution = resolution;
                }
                Specialty = GetValueOrNull(match.Groups[Patterns.PubPatternGroups[nameof(Specialty)]]);
                int trackNum;
                if (int.TryParse(match.Groups[Patterns.PubPatternGroups[nameof(TrackNum)]].Value, out trackNum))
                {
                    TrackNum = trackNum;
                }

                // Needs LangCode set; it moves a four-letter code into LangGroup.
                ModifyLanguageInfo();
                // With a book number the regex puts the translation first and the book
                // abbreviation in the symbol slot. "nwt_40_Mt_E.mp3" gives BibleTranslation "nwt",
                // BibleBookAbbr "Mt" and PubSymbol "nwt".
                if (BibleBookNum > 0)
                {
                    BibleBookAbbr = PubSymbol;
                    PubSymbol = BibleTranslation;
                }
                IsBibleBook = BibleTranslation != null && BibleBookNum > 0;
                IsContentFile = ImageType == ContentType;
                IsDocIdBased = false;
                // Any issue date marks the file as a periodical.
                IsPeriodical = IssueDate > 0;
                IsPubSymbolBased = true;
                // Must follow the FileFormat assignment, and must precede validation, which reads
                // IsImage and IsVideo.
                IdentifyMediaType();

                if (!ValidatePubBased())
                {
                    throw new ArgumentException(parseError);
                }
            }
            else
            {
                var match = Patterns.DocPatterns.Match(filename);
                if (!match.Success)
                {
                    throw new ArgumentException(parseError);
                }

                FileFormat = GetValueOrNull(match.Groups[Patterns.DocPatternGroups[nameof(FileFormat)]])?.ToLower();
                Filename = match.Groups[0].Value;
                ImageSize = GetValueOrNull(match.Groups[Patterns.DocPatternGroups[nameof(ImageSize)]]);
                ImageType = GetValueOrNull(match.Groups[Patterns.DocPatternGroups[nameof(ImageType)]]);
                LangCode = GetValueOrNull(match.Groups[Patterns.DocPatternGroups[nameof(LangCode)]]);
                int mepsDocId;
                // A ten-digit ID above 2147483647 fails TryParse and leaves MepsDocumentId at 0
                // without rejecting the name.
                if (int.TryParse(match.Groups[Patterns.DocPatternGroups[nameof(MepsDocumentId)]].Value, out mepsDocId))
                {
                    MepsDocumentId = mepsDocId;
                }
                int resolution;
                if (int.TryParse(match.Groups[Patterns.DocPatternGroups[nameof(Resolution)]].Value, out resolution))
                {
                    Resolution = resolution;
                }
                int trackNum;
                if (int.TryParse(match.Groups[Patterns.DocPatternGroups[nameof(TrackNum)]].Value, out trackNum))
                {
                    TrackNum = trackNum;
                }
                Variant = GetValueOrNull(match.Groups[Patterns.DocPatternGroups[nameof(Variant)]]);

                ModifyLanguageInfo();
                IsBibleBook = false;
                IsContentFile = ImageType == ContentType;
                IsDocIdBased = true;
                IsPeriodical = false;
                IsPubSymbolBased = false;
                IdentifyMediaType();

                if (!ValidateDocIdBased())
                {
                    throw new ArgumentException(parseError);
                }
            }
            // Applies to both branches, after the branch-specific check.
            if (!ValidateAll())
            {
                throw new ArgumentException(parseError);
            }
        }

        public bool IsAudio { get; private set; }

        public bool IsBibleBook { get; }

        public bool IsContentFile { get; }

        public bool IsDocIdBased { get; }

        public bool IsImage { get; private set;  }

        public bool IsPeriodical { get; }

        public bool IsPubSymbolBased { get; }

        /// <summary>
        /// IssueDate padded to eight digits when it had six; 0 when there is no date.
        /// </summary>
        public int IssueTagNumber { get; }

        public bool IsVideo { get; private set; }

        public string ArchiveFormat { get; }

        /// <summary>
        /// Set only for names with a book number; otherwise null.
        /// </summary>
        public string BibleBookAbbr { get; }

        public int BibleBookNum { get; }

        public string BibleTranslation { get; }

        public string Edition { get; }

        public string FileFormat { get; }

        public string Filename { get; }

        public string Format { get; }

        /// <summary>
        /// image size (xs, sm, md, lg, xl)
        /// </summary>
        public string ImageSize { get; }

        public string ImageType { get; }

        public int IssueDate { get; }

        /// <summary>
        /// Null when the language segment was a four-letter group.
        /// </summary>
        public string LangCode { get; private set; }

        public string LangGroup { get; private set; }

        public int MepsDocumentId { get; }

        public string PubSymbol { get; }

        /// <summary>
        /// 0 when the name has no resolution segment.
        /// </summary>
        public int Resolution { get; }

        public string Specialty { get; }

        /// <summary>
        /// Nullable so ValidateAll can tell a missing track from track 0, which "_0" permits.
        /// </summary>
        public int? TrackNum { get; }

        /// <summary>
        /// optional way to identify a planned modification for an image
        /// </summary>
        public string Variant { get; }

        /// <summary>
        /// Compares whole filenames ignoring case, so names differing only in case are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is FilenameInfo fi && Filename.ToLower() == fi.Filename.ToLower();
        }

        /// <summary>
        /// The hash uses the symbol, ignoring case as Equals does, or the document ID when there
        /// is no symbol, so equal instances hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            if (string.IsNullOrEmpty(PubSymbol))
            {
                return MepsDocumentId.GetHashCode();
            }

            return PubSymbol.ToLower().GetHashCode();
        }

        public override string ToString()
        {
            return Filename;
        }

        private string GetValueOrNull(Capture capture)
        {
            // An unmatched group has an empty Value, not null.
            var matchValue = capture.Value;
            if (!string.IsNullOrEmpty(matchValue))
            {
                return matchValue;
            }
            return null;
        }

        private void ModifyLanguageInfo()
        {
            // LangCode is never null here because both patterns require a language segment. "ABCD"
            // becomes LangGroup "abcd", LangCode null and IsVernacular false.
            if (Patterns.IsLanguageGroup.Match(LangCode).Success)
            {
                IsVernacular = false;
                LangGroup = LangCode.ToLower();
                LangCode = null;
            }
        }

        private void IdentifyMediaType()
        {
            // Tried in order mp3, video, image; the flags start false, so at most one ends up
            // true, and formats such as vtt or jwpub set none.
            IsAudio = FileFormat == "mp3";
            if (!IsAudio)
            {
                IsVideo = VideoFileFormats.Contains(FileFormat);
                if (!IsVideo)
                {
                    IsImage = ImageFileFormats.Contains(FileFormat);
                }
            }
        }

        private bool ValidateDocIdBased()
        {
            // A document-based image must include an image type segment.
            if (IsImage)
            {
                if ((LangGroup == null && !IsVernacular) || ImageType == null)
                {
                    return false;
                }
            }
            
            // A document-based video is accepted only as a content file.
            if (IsVideo && !IsContentFile)
            {
                return false;
            }

            return true;
        }

        private bool ValidatePubBased()
        {
            if (IsBibleBook)
            {
                string expectedAbbr;
                // Book numbers outside 1 to 66, such as "00" or "67", have no entry and fail here.
                if (!BibleBookAbbrs.TryGetValue(BibleBookNum, out expectedAbbr) || expectedAbbr != BibleBookAbbr)
                {
                    return false;
                }
            }
            if (IsContentFile)
            {
                // Content files are accepted only in document-ID names.
                return false;
            }
            return true;
        }

        private bool ValidateAll()
        {
            if (IsContentFile)
            {
                if (!TrackNum.HasValue)
                {
                    return false;
                }
            }
            // A resolution is allowed only on video or vtt files, and every video needs one.
            // "123_E_cnt_1_r720p.mp4" passes with Resolution 720 and TrackNum 1.
            if (Resolution > 0)
            {
                if (!IsVideo && FileFormat != "vtt")
                {
                    return false;
                }
            }
            if (Resolution == 0 && IsVideo)
            {
                return false;
            }
            // A jwpub name needs both a symbol and a language code, so one with a language group
            // fails.
            if (FileFormat == "jwpub" && (PubSymbol == null || LangCode == null))
            {
                return false;
            }
            return true;
        }
    }
}
