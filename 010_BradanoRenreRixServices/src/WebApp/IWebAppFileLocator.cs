/*
 * Resolves a source URI per web app content type and defines the web app message types, marking a
 * native range within them.
 */
using System;

namespace Bradano.RenreRix.Services.WebApp
{
    public interface IWebAppFileLocatorService
    {
        Uri GetSourceUri(WebAppContentType type);
    }

    public enum WebAppContentType
    {
        Content,
        StudyContent,
        NoteEditor,
        YearText
    }

    public enum WebAppMessageType
    {
        SpeedbarShown,
        SpeedbarHidden,
        PrimaryContentLoaded,
        StudyContentLoaded,
        UserMarkDrawn,
        TextSelectionCreated,
        RequestPrimaryContent,
        RequestStudyContent,
        ShowParagraphMenu,
        RequestMedia,
        PersistUserMark,
        ShowEditUserMarkMenu,
        ShowUserMarkMenu,
        HideUserMarkMenu,
        Navigate,
        RequestExtraction,
        RequestMarginal,
        RequestFootnote,
        CustomizeBibleLookupSet,
        UpdateTopElement,
        UpdateScrollPosition,
        PersistNote,
        RequestNoteEditorContent,
        ShowNoteOptions,
        EditNote,
        NoteEditModeEntered,
        NoteEditModeExited,
        NavigateTag,
        ShowImage,
        SelectMultimedia,
        RequestYearText,
        SelectMarginal,
        SelectFootnote,
        SelectExtraction,
        SelectNote,
        SelectVerseLabel,
        SelectParagraphLabel,
        SelectAllMarginals,
        SelectOutline,
        Unknown,

        /// <summary>
        /// These are aliases, not new values. FirstNative is 0 and LastNative equals
        /// RequestYearText, 30, so a range check between them covers SpeedbarShown through
        /// RequestYearText and excludes the Select members and Unknown (39). A member inserted
        /// before RequestYearText joins that range, and one inserted after it does not. Because of
        /// the aliases, ToString on 0 or 30 may yield either name.
        /// </summary>
        FirstNative = SpeedbarShown,
        LastNative = RequestYearText
    }
}
