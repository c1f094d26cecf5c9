/*
 * Wraps an overridable conditional executor whose locked gates are settled by asking the user
 * through a dialog, and reports whether the user chose to go to settings. The two public factories
 * differ only in whether the cellular gate key and dialog refer to streaming or downloading.
 * Create maps each gatekeeper schema key to a prompt function. Offline mode is always in the map,
 * and the cellular gate is added only when cellular is in use. A Settings answer pushes true into
 * a subject that callers can observe and that also publishes a single navigation request to
 * settings.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Prism.Events;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.ViewModels.Navigation;
using Bradano.RenreRix.App.ViewModels.Settings;
using Bradano.RenreRix.Services.Connectivity;
using Bradano.RenreRix.Services.Gatekeeper;
using Bradano.Meps.XPlat.Core.Gatekeeper;
using Xamarin.Essentials.Interfaces;
using IConditionalExecutor = Bradano.RenreRix.Services.Gatekeeper.IConditionalExecutor;

namespace Bradano.RenreRix.App.Services.Gatekeeper
{
    public sealed class SettingsOptionConditionalExecutor : ISettingsOptionConditionalExecutor
    {
        private SettingsOptionConditionalExecutor(
            IObservable<bool> navigateRequested,
            IConditionalExecutor backingGuard)
        {
            Guard = backingGuard;
            // AsObservable hides the BehaviorSubject so callers can only observe it. A new
            // subscriber gets the latest value, which stays false until a Settings answer.
            NavigatedToSettings = navigateRequested.AsObservable();
        }

        #region ISettingsOptionExecutor Members

        public IObservable<bool> NavigatedToSettings { get; }

        public IConditionalExecutor Guard { get; }

        #endregion
        public static SettingsOptionConditionalExecutor FromDownloadGatekeeper(
            IDialogInteractionViewModel interactions,
            IConnectivity connectivity,
            IEventAggregator eventAggregator) =>
            Create(
                isForStreaming: false,
                interactions,
                connectivity,
                eventAggregator);

        public static SettingsOptionConditionalExecutor FromStreamingGatekeeper(
            IDialogInteractionViewModel interactions,
            IConnectivity connectivity,
            IEventAggregator eventAggregator) =>
            Create(
                isForStreaming: true,
                interactions,
                connectivity,
                eventAggregator);

        private static SettingsOptionConditionalExecutor Create(
            bool isForStreaming,
            IDialogInteractionViewModel interactions,
            IConnectivity connectivity,
            IEventAggregator eventAggregator)
        {
            bool IsCheckedPrompt(PromptOption option) => option == PromptOption.JustOnce;
            bool IsRedirectPrompt(PromptOption option) => option == PromptOption.Settings;

            // Starts at false. The Where/Take(1) subscription publishes the settings navigation
            // only on the first true, so repeated Settings answers from either prompt navigate
            // once per executor.
            var navigatedToSettings = new BehaviorSubject<bool>(false);
            navigatedToSettings
                .Where(navigated => navigated)
                .Take(1)
                .Subscribe(_ =>
                {
                    eventAggregator.GetEvent<NavigationRequestEvent<Type>>().Publish(typeof(ISettingsViewModel));
                });

            var guardsBySchemaKey = new Dictionary<string, Func<Task<bool>>>
            {
                ["offline_mode_gate_locked"] = () => PromptBackgroundGatekeeperAsync()
            };
            // Connectivity is checked once, when the executor is created. If cellular is not in
            // use at that moment, the cellular gate key is left out of the map even if the
            // connection changes later.
            if (connectivity.UsingCellular())
            {
                guardsBySchemaKey[isForStreaming
                    ? "stream_over_cellular_gate_locked"
                    : "download_over_cellular_gate_locked"] = () => PromptCellularGatekeeperAsync();
            }

            return new SettingsOptionConditionalExecutor(
                navigatedToSettings,
                ConditionalExecutor.CreateOverridable(
                    GatekeeperClientExtensions.GatekeeperAsync(null),
                    guardsBySchemaKey));

            // Settings also returns false, since only JustOnce counts as confirmed; the change is not
            // applied when the user jumps to settings.
            async Task<bool> PromptCellularGatekeeperAsync()
            {
                // The dialog depends on the isForStreaming value captured from the factory. Any
                // option other than JustOnce or Settings simply returns false.
                var option = await interactions.Prompt.Handle(
                    isForStreaming
                        ? PromptDialog.StreamOverCellular
                        : PromptDialog.DownloadOverCellular);
                // OnNext runs the subject's subscribers synchronously, so the navigation request
                // is published before this prompt's false result reaches the executor.
                if (IsRedirectPrompt(option))
                {
                    navigatedToSettings.OnNext(true);
                }

                var isChecked = IsCheckedPrompt(option);

                return isChecked;
            }

            // Same rule as the cellular prompt: JustOnce confirms, Settings requests settings
            // navigation and declines.
            async Task<bool> PromptBackgroundGatekeeperAsync()
            {
                // Uses the fixed OfflineMode dialog whatever isForStreaming is, because this
                // prompt backs the offline_mode_gate_locked key for both factories.
                var option = await interactions.Prompt.Handle(PromptDialog.OfflineMode);
                if (IsRedirectPrompt(option))
                {
                    navigatedToSettings.OnNext(true);
                }

                var isChecked = IsCheckedPrompt(option);

                return isChecked;
            }
        }
    }
}
