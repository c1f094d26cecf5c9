/*
 * Runs a catalog update behind the offline-mode gate. If the gate is locked, a confirm dialog lets
 * the user unlock it once. A negative answer instead records a request to open settings. After the
 * update, a not-connected error shows an alert, other errors are logged, and the settings
 * navigation is published only when there was no error.
 */
#nullable enable

using System;
using System.Threading.Tasks;
using Prism.Events;
using Splat;
using Validation;
using Bradano.RenreRix.Forms.Extensions;
using Bradano.RenreRix.Forms.ViewModels.Navigation;
using Bradano.RenreRix.Forms.ViewModels.Settings;
using Bradano.RenreRix.Services.Catalog;
using Bradano.Meps.XPlat.Core.Gatekeeper;
using Bradano.Meps.XPlat.Plugins;

namespace Bradano.RenreRix.Forms.ViewModels.Library
{
    public static class WhatsNewViewModelExtensions
    {
        public static async Task TryUpdateCatalogAsync(this IWhatsNewViewModel viewModel, ICatalogService catalogService, IEventAggregator eventAggregator)
        {
            Requires.NotNull(catalogService, nameof(catalogService));

            // This flag is written inside the unlock callback and read after the awaited chain
            // completes.
            var navigateToSettings = false;

            var result = await viewModel.GatekeeperAsync()
                .AsOverridableAsync()
                .SuggestUnlockOnceAsync("offline_mode_gate_locked", async () =>
                {
                    // A Positive answer unlocks the gate for this one call. A Negative answer
                    // leaves it locked and marks settings navigation.
                    var action = (await Dialogs.ConfirmAsync(ConfirmDialog.Create().OfflineModePrompt())).Button.Action;

                    navigateToSettings = action == DialogButtonAction.Negative;

                    return action == DialogButtonAction.Positive;
                })
                .GetResultOrDefaultAsync(() => catalogService.TryUpdateCatalogAsync());

            // The result can be null. In that case the error is null too, and control moves on to
            // the navigation check.
            var error = result?.Error;

            if (error != null)
            {
                // NotConnected is nullable. Null is treated as false, so the error goes on to the
                // exception or status-code branch.
                if (error.NotConnected.GetValueOrDefault())
                {
                    await Dialogs.AlertAsync(AlertDialog.Create().NoInternet());
                }
                else if (error.Exception is Exception exception)
                {
                    LogHost.Default.Error("Error attempting to update catalog", exception);
                }
                else
                {
                    // A missing status code is logged as 0.
                    LogHost.Default.Error($"Error attempting to update catalog. HTTP status code of {error.StatusCode.GetValueOrDefault()}");
                }
            }
            else if (navigateToSettings)
            {
                eventAggregator.GetEvent<NavigationRequestEvent<Type>>().Publish(typeof(ISettingsViewModel));
            }
        }
    }
}
