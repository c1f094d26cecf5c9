/*
 * Declares a confirmation dialog for restoring a backup, which shows labels and timestamps for the
 * origin and target devices. Dismiss takes a bool, and RestoreConfirmed is an observable of bools
 * that carries the answer.
 */
using System;
using System.Reactive;
using ReactiveUI;

namespace Bradano.RenreRix.App.ViewModels.Sideloading
{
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
        ReactiveCommand<bool, Unit> Dismiss { get; }
    }
}
