/*
 * Builds gatekeeper guards for actions that depend on user settings. The download and streaming
 * guards come from SettingsOptionConditionalExecutor, with connectivity and event-aggregator
 * services resolved from the service locator on each call. The offline-mode guard is built as a
 * passive executor over a single gate key.
 */
using CommonServiceLocator;
using Prism.Events;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.Services.Gatekeeper;
using Bradano.Meps.XPlat.Core.Gatekeeper;
using Xamarin.Essentials.Interfaces;

namespace Bradano.RenreRix.App.Services.Gatekeeper
{
    public sealed class ConditionalExecutorProvider : IConditionalExecutorProvider
    {
        private readonly IServiceLocator _serviceLocator;

        /// <summary>
        /// When no locator is passed, ServiceLocator.Current is read once here, so it must already
        /// be set before this provider is constructed.
        /// </summary>
        public ConditionalExecutorProvider(
            IServiceLocator serviceLocator = null) =>
            _serviceLocator = serviceLocator ?? ServiceLocator.Current;

        #region IConditionalExecutorProvider Implementation

        public ISettingsOptionConditionalExecutor CreateDownloadSettingsOptionGuard(IDialogInteractionViewModel interactions) =>
            SettingsOptionConditionalExecutor.FromDownloadGatekeeper(
                interactions,
                _serviceLocator.GetInstance<IConnectivity>(),
                _serviceLocator.GetInstance<IEventAggregator>());

        public ISettingsOptionConditionalExecutor CreateStreamSettingsOptionGuard(IDialogInteractionViewModel interactions) =>
            SettingsOptionConditionalExecutor.FromStreamingGatekeeper(
                interactions,
                _serviceLocator.GetInstance<IConnectivity>(),
                _serviceLocator.GetInstance<IEventAggregator>());

        #endregion
        #region IConditionalExecutorProvider Implementation

        /// <summary>
        /// Only the offline_mode_gate_locked schema key is checked, and null is passed to
        /// GatekeeperAsync unchanged.
        /// </summary>
        public RenreRix.Services.Gatekeeper.IConditionalExecutor CreatePassiveOfflineModeGuard() =>
            ConditionalExecutor.CreatePassive(
                GatekeeperClientExtensions.GatekeeperAsync(null),
                new[] { "offline_mode_gate_locked" });

        #endregion
    }
}
