/*
 * Creates conditional executors. The passive guard needs no arguments. The two settings-option
 * guards take dialog interactions and pair their guard with an observable of whether the user
 * navigated to settings.
 */
using Bradano.RenreRix.Services.Gatekeeper;
using System;
using Bradano.RenreRix.App.Interaction;

namespace Bradano.RenreRix.App.Services.Gatekeeper
{
    public interface IConditionalExecutorProvider
    {
        IConditionalExecutor CreatePassiveOfflineModeGuard();
        ISettingsOptionConditionalExecutor CreateDownloadSettingsOptionGuard(IDialogInteractionViewModel interactions);
        ISettingsOptionConditionalExecutor CreateStreamSettingsOptionGuard(IDialogInteractionViewModel interactions);
    }

    public interface ISettingsOptionConditionalExecutor
    {
        IObservable<bool> NavigatedToSettings { get; }
        IConditionalExecutor Guard { get; }
    }
}
