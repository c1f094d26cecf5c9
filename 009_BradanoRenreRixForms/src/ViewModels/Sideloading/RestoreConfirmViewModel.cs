using System;
using System.Reactive;
using System.Reactive.Subjects;
using ReactiveUI;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Services;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.Services.UserData;

namespace Bradano.RenreRix.App.ViewModels.Sideloading
{
    /// <summary>
    /// Concrete implementation of the restore confirm view model.
    /// </summary>
    public class RestoreConfirmViewModel : IRestoreConfirmViewModel
    {
        private readonly Subject<bool> _restoreConfirmedSubject;

        /// <summary>
        /// Initializes a new RestoreConfirmViewModel.
        /// </summary>
        public RestoreConfirmViewModel(
            ValidationResponse response)
        {
            // Every label is resolved once at construction, so a later culture change does not
            // update an open popup.
            RestoreConfirmLabel = AppResources.action_restore_a_backup;
            ConfirmExplanationLabel = AppResources
                .message_restore_confirm_explanation_playlists;

            // Device names and timestamps are copied from the validation response; later changes
            // to the response do not reach this view model.
            OriginDeviceLabel = response.OriginDeviceName;
            OriginDeviceTimestamp = response.OriginDeviceTimestamp;

            TargetDeviceLabel = response.TargetDeviceName;
            TargetDeviceTimestamp = response.TargetDeviceTimestamp;

            // A plain Subject has no replay, so RestoreConfirmed must be subscribed before
            // DismissAsync runs or the answer is lost.
            _restoreConfirmedSubject = new Subject<bool>();
            RestoreConfirmed = _restoreConfirmedSubject.AsObservable();

            CancelLabel = AppResources.action_cancel;
            RestoreLabel = AppResources.action_restore;

            // The dialog's owner closes it on Dismiss; the choice is reported on RestoreConfirmed.
            Dismiss = ReactiveCommand.Create<bool>(confirmed => _restoreConfirmedSubject.OnNext(confirmed));
        }

        public ReactiveCommand<bool, Unit> Dismiss { get; }

        /// <summary>
        /// Gets an observable on restore confirmation. True if confirmed,
        /// false if not.
        /// </summary>
        /// <value>The restore confirmed.</value>
        public IObservable<bool> RestoreConfirmed { get; }

        /// <summary>
        /// Gets the restore confirm label.
        /// </summary>
        /// <value>The restore confirm label.</value>
        public string RestoreConfirmLabel { get; }

        /// <summary>
        /// Gets the confirm explanation label.
        /// </summary>
        /// <value>The confirm explanation label.</value>
        public string ConfirmExplanationLabel { get; }

        /// <summary>
        /// Gets the origin device label.
        /// </summary>
        /// <value>The origin device label.</value>
        public string OriginDeviceLabel { get; }

        /// <summary>
        /// Gets the origin device timestamp.
        /// </summary>
        /// <value>The origin device timestamp.</value>
        public DateTimeOffset OriginDeviceTimestamp { get; }

        /// <summary>
        /// Gets the target device label.
        /// </summary>
        /// <value>The target device label.</value>
        public string TargetDeviceLabel {get; }

        /// <summary>
        /// Gets the target device timestamp.
        /// </summary>
        /// <value>The target device timestamp.</value>
        public DateTimeOffset TargetDeviceTimestamp { get; }

        /// <summary>
        /// Gets the cancel label.
        /// </summary>
        /// <value>The cancel label.</value>
        public string CancelLabel { get; }

        /// <summary>
        /// Gets the restore label.
        /// </summary>
        /// <value>The restore label.</value>
        public string RestoreLabel { get; }

        /// <summary>
        /// Dismisses the current view with the given confirmation result.
        /// </summary>
        /// <returns>The async.</returns>
        /// <param name="confirmed">If set to <c>true</c> confirmed.</param>
        public async Task DismissAsync(bool confirmed)
        {
            // The popup is popped before the result is published, so subscribers reacting to the
            // answer already see the popup gone. If PopAsync throws, no result is published.
            await PopupNavigation.Instance.PopAsync();
            _restoreConfirmedSubject.OnNext(confirmed);
        }
    }
}
