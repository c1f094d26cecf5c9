/*
 * Names the plain strings that the native side and the web app exchange in message payloads: value
 * sets for content, context, supplementary, script direction, marker, multimedia and gem types,
 * and then the property keys those values are stored under. The class holds constants only, with
 * no state or methods. A value is unique only within its own group, so the same letter can mean
 * different things in different groups, and the key it sits under decides which. Changing any
 * string changes what goes into or is read from a payload, so both sides must still agree on it.
 */
namespace Bradano.RenreRix.Services.WebApp
{
    /// <summary>
    /// Defines constants corresponding to data communicated between the native application and the web application.
    /// </summary>
    public class WebAppConstants
    {
        /// <summary>
        /// Defines content types in the web application.
        /// </summary>
        public const string ContentTypeText = "TEXT";
        public const string ContentTypeImage = "IMAGE";

        /// <summary>
        /// Defines context types for user marks and notes.
        /// </summary>
        public const string ContextTypeStudy = "study";

        /// <summary>
        /// Defines supplementary types for a supplementary items in the web application.
        /// </summary>
        public const string SupplementaryTypeContent = "c";
        /// <summary>
        /// Holds the same "a" as AudioMultimediaType, so the field that holds it, not the letter,
        /// decides which meaning applies.
        /// </summary>
        public const string SupplementaryTypeActionContent = "a"; // content with a multimedia action
        /// <summary>
        /// Shares "o" with OutlineGemType; the two are told apart only by the property they appear
        /// in.
        /// </summary>
        public const string SupplementaryTypeOutline = "o";

        /// <summary>
        /// Defines supplementary item types for supplementary items in the web application.
        /// </summary>
        public const string SupplementaryItemTypeBibleCitation = "bc";
        public const string SupplementaryItemTypeExtraction = "ex";
        public const string SupplementaryItemTypeReference = "re";

        /// <summary>
        /// Defines content script directions.
        /// </summary>
        public const string ScriptDirectionLTR = "ltr";
        public const string ScriptDirectionRTL = "rtl";

        /// <summary>
        /// Defines data types for user marks and notes.
        /// </summary>
        public const string BookmarkMarkerType = "b";
        /// <summary>
        /// "n" is reused by NoneMultimediaType and LocationNotesGemType, so a marker check must
        /// read the marker field, not just test the letter.
        /// </summary>
        public const string NoteMarkerType = "n";

        /// <summary>
        /// Defines multimedia action types.
        /// </summary>
        public const string AudioMultimediaType = "a";
        /// <summary>
        /// Audio "a" and video "v" share their letters with other groups
        /// (SupplementaryTypeActionContent and VerseGemType), so compare only against values read
        /// from MultimediaTypeKey.
        /// </summary>
        public const string VideoMultimediaType = "v";
        public const string ImageMultimediaType = "i";
        /// <summary>
        /// Stands for a multimedia entry with no playable action, and uses the same "n" as
        /// NoteMarkerType.
        /// </summary>
        public const string NoneMultimediaType = "n";

        /// <summary>
        /// Defines data types for publication notes.
        /// </summary>
        public const string CommentaryGemType = "c";
        /// <summary>
        /// Shares "c" with SupplementaryTypeContent; the gem set lives under GemsKey, which keeps
        /// the two apart.
        /// </summary>
        public const string MultimediaGemType = "m";
        public const string VerseGemType = "v";
        public const string ParagraphGemType = "p";
        public const string LocationNotesGemType = "n";
        public const string OutlineGemType = "o";
        /// <summary>
        /// The only gem types longer than one letter, so code that treats a gem type as a single
        /// character would miss this and AllMarginalsGemType.
        /// </summary>
        public const string CaptionContentGemType = "cc";
        public const string AllMarginalsGemType = "am";

        /// <summary>
        /// Defines all recognized property keys used in web message payloads.
        /// </summary>
        public const string ActionKey = "action";
        /// <summary>
        /// Used as a payload key even though its name has no Key suffix; the string it holds is the
        /// exact property name.
        /// </summary>
        public const string AllMarginalsLabel = "allMarginalsLabel";
        public const string BibleBookKey = "bibleBook";
        public const string BibleChapterKey = "bibleChapter";
        public const string BibleCitationKey = "bibleCitation";
        public const string BibleNameKey = "bibleName";
        public const string CaptionContentKey = "captionContent";
        public const string ChildrenKey = "children";
        public const string CitationKey = "citation";
        public const string CitationsKey = "citations";
        public const string ClassificationKey = "classification";
        public const string ColorKey = "color";
        public const string CommentariesKey = "commentaries";
        public const string ContentTypeKey = "contentType";
        public const string ContentKey = "content";
        public const string ContextKey = "context";
        /// <summary>
        /// The field name is shorter than its meaning: the payload property is "dir", and its
        /// values are ScriptDirectionLTR or ScriptDirectionRTL.
        /// </summary>
        public const string DirectionKey = "dir";
        public const string DocClassKey = "docClass";
        /// <summary>
        /// The "ID" is upper case, like ParagraphIdKey, UserMarkIdKey and VerseIdKey, while IdKey
        /// is lower case; property names are matched exactly, so the case must be kept.
        /// </summary>
        public const string DocIdKey = "docID";
        public const string FootnotesKey = "footnotes";
        public const string GemsKey = "gems";
        public const string HeaderKey = "header";
        public const string HeaderIconKey = "headerIcon";
        public const string IdKey = "id";
        public const string IetfSymbolKey = "ietfSymbol";
        public const string ImageUrlKey = "imageUrl";
        public const string MultimediaTypeKey = "multimediaType";
        public const string IsEntireDocumentKey = "isEntireDocument";
        public const string IsLargeDocumentKey = "isLargeDocument";
        public const string IsMultipleKey = "isMultiple";
        public const string IssueTagNumberKey = "issueTagNumber";
        public const string ItemsKey = "items";
        public const string LabelKey = "label";
        public const string LanguageKey = "language";
        public const string MarginalsKey = "marginals";
        public const string MarkerKey = "marker";
        public const string MepsLanguageKey = "mepsLanguage";
        /// <summary>
        /// The C# name does not match the string: the property is "mepsSymbol", not
        /// "mepsLanguageSymbol".
        /// </summary>
        public const string MepsLanguageSymbolKey = "mepsSymbol";
        public const string MultimediaKey = "multimedia";
        public const string OutlinesKey = "outlines";
        public const string NotesKey = "notes";
        public const string ParagraphKey = "paragraph";
        public const string ParagraphIdKey = "paragraphID";
        public const string ProcessedContentKey = "processedContent";
        /// <summary>
        /// The string carries a "Version" suffix that the field name leaves out.
        /// </summary>
        public const string PubSchemaKey = "pubSchemaVersion";
        public const string PubSymbolKey = "pubSymbol";
        public const string ScriptKey = "script";
        public const string ShowChildrenKey = "showChildren";
        public const string SourcePubSymbolKey = "sourcePubSymbol";
        public const string SourceIssueTagNumberKey = "sourceIssueTagNumber";
        public const string SourceMepsLanguageKey = "sourceMepsLanguage";
        public const string StyleKey = "style";
        public const string SubtitleKey = "subtitle";
        public const string TextCitationKey = "textCitation";
        public const string TitleKey = "title";
        public const string TypeKey = "type";
        public const string UriKey = "uri";
        public const string UriPrefixKey = "uriPrefix";
        public const string UserMarkIdKey = "userMarkID";
        public const string VerseKey = "verse";
        public const string VerseIdKey = "verseID";
    }
}
