/*
 * Confirms a backup restore, showing origin and target device labels with their timestamps.
 * RestoreConfirmed is an observable of bool, and DismissAsync takes the bool choice the dialog
 * closes with.
 */
using ReactiveUI;
using System.Threading.Tasks;

namespace Bradano.RenreRix.Forms.ViewModels.Sideloading
{
    using System;

    public interface IRestoreConfirmViewModel
    {
        IObservable<bool> RestoreConfirmed { get; }
        string RestoreConfirmLabel { get; }
        string ConfirmExplanationLabel { get; }
        string OriginDeviceLabel { get; }
        DateTimeOffset OriginDeviceTimestamp { get; }
        string TargetDeviceLabel { get; }
        DateTimeOffset TargetDeviceTimestamp { get; }
        string CancelLabel { get; }
        string RestoreLabel { get; }

        Task DismissAsync(bool confirmed);
    }
}
