/*
 * Turns the message names that the web app raises into WebAppMessageType values, and turns a type
 * back into its name. One dictionary serves both directions: an incoming name is looked up by key,
 * and the extension method scans the same entries backwards to recover the name. The names fall
 * into three groups: NATIVE_EVENT_ notices, NATIVE_ACTION_ requests and SELECT_ choices. Each type
 * in the table is paired with exactly one name, so both directions give one answer.
 */
namespace Bradano.RenreRix.Services.WebApp
{
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Used to map event and action names produced by the web application to <see cref="WebAppMessageType"/> values.
    /// </summary>
    public class WebAppMessageNameToTypeMap
    {
        /// <summary>
        /// Keys use the default case-sensitive string comparer, so "select_note" finds nothing
        /// while "SELECT_NOTE" gives SelectNote. Looking up a name that is not in the table with
        /// the indexer throws KeyNotFoundException, and TryGetValue returns false. Adding a type
        /// means adding one entry here, and the reverse lookup picks it up without further change.
        /// </summary>
        public static readonly Dictionary<string, WebAppMessageType> NameToMessageType = new Dictionary<string, WebAppMessageType>()
        {
            { "NATIVE_EVENT_SPEEDBAR_SHOWN",            WebAppMessageType.SpeedbarShown },
            { "NATIVE_EVENT_SPEEDBAR_HIDDEN",           WebAppMessageType.SpeedbarHidden },
            { "NATIVE_EVENT_PRIMARY_CONTENT_LOADED",    WebAppMessageType.PrimaryContentLoaded },
            { "NATIVE_EVENT_STUDY_CONTENT_LOADED",      WebAppMessageType.StudyContentLoaded },
            { "NATIVE_EVENT_USER_MARK_DRAWN",           WebAppMessageType.UserMarkDrawn },
            { "NATIVE_EVENT_TEXT_SELECTION_CREATED",    WebAppMessageType.TextSelectionCreated },

            { "NATIVE_ACTION_REQUEST_PRIMARY_CONTENT",  WebAppMessageType.RequestPrimaryContent },
            { "NATIVE_ACTION_REQUEST_STUDY_CONTENT",    WebAppMessageType.RequestStudyContent },
            { "NATIVE_ACTION_SHOW_PARAGRAPH_MENU",      WebAppMessageType.ShowParagraphMenu },
            { "NATIVE_ACTION_REQUEST_MEDIA",            WebAppMessageType.RequestMedia },
            { "NATIVE_ACTION_PERSIST_USER_MARK",        WebAppMessageType.PersistUserMark },
            { "NATIVE_ACTION_SHOW_EDIT_USER_MARK_MENU", WebAppMessageType.ShowEditUserMarkMenu },
            { "NATIVE_ACTION_SHOW_USER_MARK_MENU",      WebAppMessageType.ShowUserMarkMenu },
            { "NATIVE_ACTION_HIDE_USER_MARK_MENU",      WebAppMessageType.HideUserMarkMenu },
            { "NATIVE_ACTION_NAVIGATE",                 WebAppMessageType.Navigate },
            { "NATIVE_ACTION_REQUEST_EXTRACTION",       WebAppMessageType.RequestExtraction },
            { "NATIVE_ACTION_REQUEST_MARGINAL",         WebAppMessageType.RequestMarginal },
            { "NATIVE_ACTION_CUSTOMIZE_BIBLE_LOOKUP_SET", WebAppMessageType.CustomizeBibleLookupSet },
            { "NATIVE_ACTION_UPDATE_TOP_ELEMENT",       WebAppMessageType.UpdateTopElement },
            { "NATIVE_ACTION_UPDATE_SCROLL_POSITION",   WebAppMessageType.UpdateScrollPosition },
            { "NATIVE_ACTION_PERSIST_NOTE",             WebAppMessageType.PersistNote },
            { "NATIVE_ACTION_REQUEST_NOTE_EDITOR_CONTENT", WebAppMessageType.RequestNoteEditorContent },
            { "NATIVE_ACTION_SHOW_NOTE_OPTIONS",        WebAppMessageType.ShowNoteOptions },
            { "NATIVE_ACTION_EDIT_NOTE",                WebAppMessageType.EditNote },
            { "NATIVE_ACTION_NOTE_EDIT_MODE_ENTERED",   WebAppMessageType.NoteEditModeEntered },
            { "NATIVE_ACTION_NOTE_EDIT_MODE_EXITED",    WebAppMessageType.NoteEditModeExited },
            { "NATIVE_ACTION_REQUEST_YEAR_TEXT",        WebAppMessageType.RequestYearText },
            { "NATIVE_ACTION_NAVIGATE_TAG",             WebAppMessageType.NavigateTag },
            { "NATIVE_ACTION_SHOW_IMAGE",               WebAppMessageType.ShowImage },
            { "NATIVE_ACTION_SELECT_MULTIMEDIA",        WebAppMessageType.SelectMultimedia },

            { "SELECT_FOOTNOTE",                        WebAppMessageType.SelectFootnote },
            { "SELECT_MARGINAL",                        WebAppMessageType.SelectMarginal },
            { "SELECT_EXTRACTION",                      WebAppMessageType.SelectExtraction },
            { "SELECT_NOTE",                            WebAppMessageType.SelectNote },
            { "SELECT_VERSE_LABEL",                     WebAppMessageType.SelectVerseLabel },
            { "SELECT_PARAGRAPH_LABEL",                 WebAppMessageType.SelectParagraphLabel },
            { "SELECT_ALL_MARGINALS",                   WebAppMessageType.SelectAllMarginals },
            { "SELECT_OUTLINE",                         WebAppMessageType.SelectOutline },
        };
    }

    /// <summary>
    /// Defines an extension method to convert <see cref="WebAppMessageType"/> values to their name counterpart names.
    /// </summary>
    public static class WebAppMessageTypeExtensions
    {
        /// <summary>
        /// Converts the given type to a <see cref="string"/> by matching an equivalent map in the <see cref="WebAppMessageNameToTypeMap.NameToMessageType"/> map.
        /// </summary>
        public static string ToString(this WebAppMessageType type)
        {
            // The reverse lookup is a linear scan over every entry, since the dictionary is keyed
            // only by name; SelectOutline walks to the last entry and yields "SELECT_OUTLINE".
            var pair = WebAppMessageNameToTypeMap.NameToMessageType.FirstOrDefault(kvp => kvp.Value == type);
            // When no entry matches, FirstOrDefault returns the default pair, whose Key is null. A
            // real match always has a non-null name as its key, so it can never equal the default,
            // and this test tells a hit from a miss.
            if (!pair.Equals(default(KeyValuePair<string, WebAppMessageType>)))
            {
                return pair.Key;
            }

            // An empty string, rather than null, tells the caller the type has no name in the
            // table.
            return string.Empty;
        }
    }
}
