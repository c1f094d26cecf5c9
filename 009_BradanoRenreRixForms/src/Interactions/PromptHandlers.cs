using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using ReactiveUI;
using Bradano.Meps.XPlat.Core.FileBrokerage;
using Bradano.Meps.XPlat.Plugins;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.Forms.Extensions;

namespace Bradano.RenreRix.Forms.Interactions
{
    /// <summary>
    /// The app's answers to the view models' dialog interactions: each shows the dialog for the
    /// input and sets the interaction's output from the button the user tapped.
    /// </summary>
    public static class PromptHandlers
    {
        /// <summary>
        /// Offline mode and cellular prompts: accept ("just once") answers JustOnce, the settings
        /// button Settings, anything else Cancel. The other prompts answer Cancel unasked.
        /// </summary>
        public static Task HandleGatekeeperPromptAsync(this IInteractionContext<PromptDialog, PromptOption> context) =>
            context.HandleGatekeeperPrompt(context.Input);

        public static async Task HandleGatekeeperPrompt<TInput>(this IInteractionContext<TInput, PromptOption> context, PromptDialog dialog)
        {
            var prompt = dialog switch
            {
                PromptDialog.OfflineMode => ConfirmDialog.Create().OfflineModePrompt(),
                PromptDialog.StreamOverCellular => ConfirmDialog.Create().StreamOverCellularPrompt(),
                PromptDialog.DownloadOverCellular => ConfirmDialog.Create().DownloadOverCellularPrompt(),
                PromptDialog.PubliclyReserved => ConfirmDialog.Create().InternalPublicationPrompt(),
                _ => null,
            };
            var action = prompt == null ? DialogButtonAction.Cancel : (await Dialogs.ConfirmAsync(prompt)).Button?.Action;

            context.SetOutput(action switch
            {
                DialogButtonAction.Primary => dialog == PromptDialog.PubliclyReserved ? PromptOption.Yes : PromptOption.JustOnce,
                DialogButtonAction.Secondary => PromptOption.Settings,
                _ => PromptOption.Cancel,
            });
        }

        public static Task HandlePendingUpdatePromptAsync(this IInteractionContext<PromptDialog, PromptOption> context, string title) =>
            context.HandlePendingUpdatePromptAsync(UpdateItemType.Publication, title);

        /// <summary>
        /// Asks whether to download the update of the item titled: Yes to update, Later otherwise.
        /// </summary>
        public static Task HandlePendingUpdatePromptAsync(this IInteractionContext<PromptDialog, PromptOption> context, UpdateItemType itemType, string title) =>
            context.HandlePendingUpdatePrompt(title, itemType);

        public static async Task HandlePendingUpdatePrompt<TInput>(this IInteractionContext<TInput, PromptOption> context, string title, UpdateItemType itemType = UpdateItemType.Publication)
        {
            var result = await Dialogs.ConfirmAsync(ConfirmDialog.Create()
                .SetTitle(title)
                .SetMessage(itemType == UpdateItemType.Video ? AppResources.message_updated_video : AppResources.message_updated_publication)
                .SetAcceptButton(AppResources.action_update)
                .SetCancelButton(AppResources.action_later));

            context.SetOutput(result.Accepted ? PromptOption.Yes : PromptOption.Later);
        }

        /// <summary>
        /// Asks whether the publication's videos go with it: Yes deletes them too.
        /// </summary>
        public static async Task HandleAssociatedMediaPrompt(this IInteractionContext<PromptDialog, PromptOption> context)
        {
            var result = await Dialogs.ConfirmAsync(ConfirmDialog.Create().DeletePublicationPrompt());
            context.SetOutput(result.Accepted ? PromptOption.Yes : PromptOption.Cancel);
        }

        public static Task HandleInformAsync(this IInteractionContext<InformDialog, Unit> context, string title = null) =>
            context.HandleInform(context.Input, title);

        /// <summary>
        /// Shows the notice for the dialog; title names the item where the notice is about one.
        /// </summary>
        public static async Task HandleInform<TInput>(this IInteractionContext<TInput, Unit> context, InformDialog dialog, string title)
        {
            var alert = AlertDialog.Create();
            await Dialogs.AlertAsync(dialog switch
            {
                InformDialog.NoInternet => alert.NoInternet(),
                InformDialog.RequestTimedOut => alert.RequestTimedOut(),
                InformDialog.InstallationFailed => alert.InstallationFailed(),
                InformDialog.InstallationFailedInsufficientSpace => alert.InstallationFailedInsufficientSpace(),
                InformDialog.PublicationUnavailable => alert.PublicationUnavailable(),
                InformDialog.VerseUnavailable => alert.VerseUnavailable(title),
                InformDialog.NoMedia => alert.NoMedia(title),
                InformDialog.VODRVCitationHasNoVerseMarkers => Notice(title, AppResources.message_verses_not_present),
                InformDialog.ContentNotFound => Notice(title, AppResources.message_content_not_available),
                InformDialog.InvalidMp4 => Notice(AppResources.message_file_corrupted_title, AppResources.message_file_not_recognized),
                InformDialog.ServerError or InformDialog.TechnicalError => Notice(title, AppResources.message_try_again_later),
                _ => Notice(AppResources.message_item_unavailable_title, AppResources.message_item_unavailable),
            });

            context.SetOutput(Unit.Default);
        }

        /// <summary>
        /// Tells the user the message; the caller sets the interaction's output.
        /// </summary>
        public static Task HandleGenericErrorPromptAsync<TInput, TOutput>(IInteractionContext<TInput, TOutput> context, string message) =>
            Dialogs.AlertAsync(Notice(AppResources.message_item_unavailable_title, message));

        /// <summary>
        /// Lets the user pick the video to import and copies it into the destination the
        /// interaction gives; the output is the result the caller makes of the picked file's state.
        /// </summary>
        public static async Task HandleImportAsync(this IInteractionContext<IImportDestinationProvider, MediaImportResult> context, Func<BrokeredFileStatePayload, MediaImportResult> result)
        {
            context.SetOutput(result(await MediaImportHelper.SaveLocalFileAsync(context.Input)));
        }

        private static AlertDialog Notice(string title, string message) =>
            AlertDialog.Create().SetTitle(title).SetMessage(message).SetAcceptButton(AppResources.action_ok);
    }

    /// <summary>
    /// Imports the video a user picks into the destination the library gives for it.
    /// </summary>
    public static class MediaImportHelper
    {
        /// <summary>
        /// The picked file is checked by the destination's filename rules and copied into the file
        /// it creates; the payload tells how that ended (Cancelled when nothing was picked).
        /// </summary>
        public static Task<BrokeredFileStatePayload> SaveLocalFileAsync(IImportDestinationProvider destination) =>
            FileBroker.Current
                .PickSingleFileAsync(FileTypeFilter.Mpeg4, destination.CreateDestinationFile, destination.ValidateFilename)
                .LastAsync()
                .ToTask();
    }
}
