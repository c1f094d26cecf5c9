/*
 * Extension methods that fill a dialog with the app's localized title, message and button texts
 * for recurring notices and prompts. Each one chains the dialog's setters and returns the
 * configured dialog, so a caller creates the dialog, applies one of these, then shows it. Alerts
 * get a single OK button. Confirm prompts get accept and cancel buttons, and the three network
 * prompts also get a secondary settings button laid out vertically on Windows.
 */
using System;
using Bradano.RenreRix.App.Strings;
using Bradano.Meps.XPlat.Plugins;
using Bradano.Meps.XPlat.Plugins.Platform;
using Bradano.Meps.XPlat.Plugins.Platform.WindowsSpecific;

namespace Bradano.RenreRix.Forms.Extensions
{
    /// <summary>
    /// A list of useful AlertDialogs
    /// </summary>
    public static class XPlatDialogsExtensions
    {
        #region Notices

        /// <summary>
        /// Each notice method ends with a single OK accept button and sets no cancel button.
        /// </summary>
        public static AlertDialog NoInternet(this AlertDialog dialog)
        {
            return dialog
                .SetTitle(AppResources.message_no_internet_connection_title)
                .SetMessage(AppResources.message_no_internet_connection)
                .SetAcceptButton(AppResources.action_ok);
        }

        /// <summary>
        /// A general install failure; InstallationFailedInsufficientSpace uses the same title.
        /// </summary>
        public static AlertDialog InstallationFailed(this AlertDialog dialog)
        {
            return dialog
                .SetTitle(AppResources.message_install_failure_title)
                .SetMessage(AppResources.message_install_failure)
                .SetAcceptButton(AppResources.action_ok);
        }

        /// <summary>
        /// Same title as InstallationFailed, but the message reports insufficient storage.
        /// </summary>
        public static AlertDialog InstallationFailedInsufficientSpace(this AlertDialog dialog)
        {
            return dialog
                .SetTitle(AppResources.message_install_failure_title)
                .SetMessage(AppResources.message_not_enough_storage)
                .SetAcceptButton(AppResources.action_ok);
        }

        public static AlertDialog PublicationUnavailable(this AlertDialog dialog)
        {
            return dialog
                .SetTitle(AppResources.message_publication_unavailable_title)
                .SetMessage(AppResources.message_publication_unavailable)
                .SetAcceptButton(AppResources.action_ok);
        }

        /// <summary>
        /// The verse label passed in becomes the title, so the dialog names the missing verse.
        /// </summary>
        public static AlertDialog VerseUnavailable(this AlertDialog dialog, string verseLabel)
        {
            return dialog
                .SetTitle(verseLabel)
                .SetMessage(AppResources.message_verse_not_present)
                .SetAcceptButton(AppResources.action_ok);
        }

        /// <summary>
        /// Every "{title}" placeholder in the localized message is replaced by the media title. For
        /// a message "Cannot play {title}." and mediaTitle "Intro", the text reads "Cannot play
        /// Intro.". A null title removes the placeholder.
        /// </summary>
        public static AlertDialog NoMedia(this AlertDialog dialog, string mediaTitle)
        {
            return dialog
                .SetTitle(AppResources.message_no_media_title)
                .SetMessage(AppResources.message_unavailable_playlist_media.Replace("{title}", mediaTitle))
                .SetAcceptButton(AppResources.action_ok);
        }

        /// <summary>
        /// Reuses the publication-unavailable message text under a timed-out title.
        /// </summary>
        public static AlertDialog RequestTimedOut(this AlertDialog dialog)
        {
            return dialog
                .SetTitle(AppResources.message_request_timed_out_title)
                .SetMessage(AppResources.message_publication_unavailable)
                .SetAcceptButton(AppResources.action_ok);
        }

        #endregion

        #region Actions

        /// <summary>
        /// Offers just-once, settings and cancel choices for offline mode.
        /// </summary>
        public static ConfirmDialog OfflineModePrompt(this ConfirmDialog dialog)
        {
            dialog = dialog
                .SetTitle(AppResources.settings_offline_mode)
                .SetMessage(AppResources.message_offline_mode)
                .SetAcceptButton(AppResources.action_just_once)
                .SetSecondaryButton(AppResources.action_settings)
                .SetCancelButton(AppResources.action_cancel);

            // Sets the vertical button layout through the dialog's Windows-specific configuration.
            ConfirmDialogSpecifics.UseVerticalLayout(dialog.On<Windows>());

            return dialog;
        }

        /// <summary>
        /// Uses the download-over-cellular subtitle as its message, the same text as
        /// DownloadOverCellularPrompt.
        /// </summary>
        public static ConfirmDialog StreamOverCellularPrompt(this ConfirmDialog dialog)
        {
            dialog = dialog
                .SetTitle(AppResources.settings_stream_over_cellular)
                .SetMessage(AppResources.settings_download_over_cellular_subtitle)
                .SetAcceptButton(AppResources.action_just_once)
                .SetSecondaryButton(AppResources.action_settings)
                .SetCancelButton(AppResources.action_cancel);

            ConfirmDialogSpecifics.UseVerticalLayout(dialog.On<Windows>());

            return dialog;
        }

        public static ConfirmDialog DownloadOverCellularPrompt(this ConfirmDialog dialog)
        {
            dialog = dialog
                .SetTitle(AppResources.settings_download_over_cellular)
                .SetMessage(AppResources.settings_download_over_cellular_subtitle)
                .SetAcceptButton(AppResources.action_just_once)
                .SetSecondaryButton(AppResources.action_settings)
                .SetCancelButton(AppResources.action_cancel);

            ConfirmDialogSpecifics.UseVerticalLayout(dialog.On<Windows>());

            return dialog;
        }

        /// <summary>
        /// A two-button prompt, so unlike the cellular and offline prompts it sets no secondary
        /// button and no Windows layout.
        /// </summary>
        public static ConfirmDialog InternalPublicationPrompt(this ConfirmDialog dialog)
        {
            return dialog
                .SetTitle(AppResources.messages_internal_publication_title)
                .SetMessage(AppResources.messages_internal_publication)
                .SetAcceptButton(AppResources.action_download)
                .SetCancelButton(AppResources.action_cancel);
        }

        public static ConfirmDialog DeletePublicationPrompt(this ConfirmDialog dialog)
        {
            return dialog
                .SetTitle(AppResources.action_delete_publication)
                .SetMessage(AppResources.message_delete_publication_videos)
                .SetAcceptButton(AppResources.action_delete)
                .SetCancelButton(AppResources.action_cancel);
        }

        #endregion
    }
}
