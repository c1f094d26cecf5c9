/*
 * Wraps a gatekeeper-backed conditional executor whose locked gates are resolved by prompting the
 * user. A Settings choice in those prompts becomes a single navigation request to
 * ISettingsViewModel. Create builds the prompt callbacks keyed by gate name and passes them to
 * ConditionalExecutor.FromGatekeeper. The offline-mode gate is always included, and a cellular
 * gate is added only when the device is on cellular. Guarded calls go unchanged to that backing
 * executor, while NavigatedToSettings reports whether any prompt sent the user to settings.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Reactive.Subjects;
using Plugin.Connectivity.Abstractions;
using Prism.Events;
using Bradano.RenreRix.Forms.Interactions;
using Bradano.RenreRix.Forms.ViewModels.Navigation;
using Bradano.RenreRix.Forms.ViewModels.Settings;
using Bradano.RenreRix.Services.Connectivity;
using Bradano.RenreRix.Services.Gatekeeper;
using Bradano.Meps.XPlat.Core.Gatekeeper;

namespace Bradano.RenreRix.Forms.Services.Gatekeeper
{
    public sealed class SettingsOptionConditionalExecutor : IConditionalExecutor
    {
        private readonly IConditionalExecutor _backingGuard;

        private SettingsOptionConditionalExecutor(
            IObservable<bool> navigateRequested,
            IConditionalExecutor backingGuard
        )
        {
            _backingGuard = backingGuard;
            // AsObservable hides the subject, so callers can watch the flag but cannot push values
            // into it.
            NavigatedToSettings = navigateRequested.AsObservable();
        }

        public IObservable<bool> NavigatedToSettings { get; }

        /// <summary>
        /// Both factories differ only in the isForStreaming flag, which selects the cellular gate
        /// key and prompt.
        /// </summary>
        public static SettingsOptionConditionalExecutor FromDownloadGatekeeper(
            IGatekeeperAsync gatekeeper,
            IDialogInteractionViewModel interactions,
            IConnectivity connectivity,
            IEventAggregator eventAggregator
        )
        {
            return Create(gatekeeper, false, interactions, connectivity, eventAggregator);
        }

        public static SettingsOptionConditionalExecutor FromStreamingGatekeeper(
            IGatekeeperAsync gatekeeper,
            IDialogInteractionViewModel interactions,
            IConnectivity connectivity,
            IEventAggregator eventAggregator
        )
        {
            return Create(gatekeeper, true, interactions, connectivity, eventAggregator);
        }

        /// <summary>
        /// Passes straight through to the backing executor; prompting happens only inside the
        /// condition callbacks it was built with.
        /// </summary>
        public Task<T> GetResultOrDefaultAsync<T>(
            Func<Task<T>> guardedFunction
        ) => _backingGuard.GetResultOrDefaultAsync(guardedFunction);

        private static SettingsOptionConditionalExecutor Create(
            IGatekeeperAsync gatekeeper,
            bool isForStreaming,
            IDialogInteractionViewModel interactions,
            IConnectivity connectivity,
            IEventAggregator eventAggregator
        )
        {
            // Starts at false so a new subscriber to NavigatedToSettings gets the current state at
            // once; it turns true after any Settings choice.
            var navigatedToSettings = new BehaviorSubject<bool>(false);

            // Take(1) publishes the navigation request only once per executor, even if both the
            // offline and cellular prompts lead to Settings.
            navigatedToSettings
                .Where(navigated => navigated)
                .Take(1)
                .Subscribe(_ => eventAggregator
                    .GetEvent<NavigationRequestEvent<Type>>()
                    .Publish(typeof(ISettingsViewModel))
                );

            // Each callback returns true only for JustOnce; Settings and every other choice give
            // false.
            var conditions = new Dictionary<string, Func<Task<bool>>>
            {
                ["offline_mode_gate_locked"] = async () =>
                {
                    var option = await interactions.Prompt.Handle(PromptDialog.OfflineMode);

                    if (option == PromptOption.Settings)
                    {
                        navigatedToSettings.OnNext(true);
                    }

                    return option == PromptOption.JustOnce;
                }
            };

            // Cellular use is checked once at creation, so a later network change does not alter
            // which gates have prompts.
            if (connectivity.UsingCellular())
            {
                // For example, FromStreamingGatekeeper on cellular registers
                // stream_over_cellular_gate_locked with the StreamOverCellular prompt.
                conditions[isForStreaming ? "stream_over_cellular_gate_locked" : "download_over_cellular_gate_locked"] = async () =>
                {
                    var option = await interactions.Prompt.Handle(
                        isForStreaming ? PromptDialog.StreamOverCellular : PromptDialog.DownloadOverCellular
                    );

                    if (option == PromptOption.Settings)
                    {
                        navigatedToSettings.OnNext(true);
                    }

                    return option == PromptOption.JustOnce;
                };
            }

            return new SettingsOptionConditionalExecutor(
                navigatedToSettings,
                ConditionalExecutor.FromGatekeeper(
                    gatekeeper,
                    conditions
                )
            );
        }
    }
}
