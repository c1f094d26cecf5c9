/*
 * Builds the settings screen's view model from services resolved through the service locator, then
 * connects the view model's requests to platform UI. Some requests arrive as observable streams,
 * which open a selector popup or a web-view dialog. Others are ReactiveUI interactions, whose
 * handlers show a menu, login dialog, alert or file picker and send the result back through
 * SetOutput. Every handler and subscription is wired before the view model becomes the binding
 * context, so bindings never see a half-connected view model.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Threading.Tasks;
using CommonServiceLocator;
using ReactiveUI;
using Bradano.RenreRix.Core.Utilities;
using Bradano.RenreRix.App.ViewModels.Settings;
using Bradano.RenreRix.Forms.Extensions;
using Bradano.RenreRix.Forms.Services.Popup;
using Bradano.RenreRix.Forms.Views.Popups;
using Xamarin.Forms;
using Bradano.Meps.XPlat.Plugins;
using Bradano.RenreRix.Forms.Services;
using Bradano.RenreRix.App.Strings;
using FileResult = Xamarin.Essentials.FileResult;
using FilePickerFileType = Xamarin.Essentials.FilePickerFileType;
using System.Reactive;
using Xamarin.Essentials;

namespace Bradano.RenreRix.Forms.Pages.Settings
{
    public partial class SettingsPage : ContentPage
    {
        /// <summary>
        /// Used only by the web-view pipeline, to wait until each dialog it opens is dismissed.
        /// </summary>
        readonly IPopupService _popupService = ServiceLocator.Current.GetInstance<IPopupService>();

        public SettingsPage()
        {
            InitializeComponent();

            // The interaction handlers below capture this local instance, which is resolved
            // separately from the field.
            var popupService = ServiceLocator.Current.GetInstance<IPopupService>();

            var locator = ServiceLocator.Current;
            // GetOs is a local function declared further down; the version passed in is the
            // Product.Version of the registered ProductInfoHeaderValue.
            var viewModel = new SettingsViewModel(GetOs(), locator.GetInstance<System.Net.Http.Headers.ProductInfoHeaderValue>().Product.Version,
                locator.GetInstance<RenreRix.App.Services.Playlists.IPlaylistPreferences>(), locator.GetInstance<RenreRix.App.Services.Projection.IProjectionPreferences>(),
                locator.GetInstance<RenreRix.Services.Catalog.ICatalogSelector>(), locator.GetInstance<RenreRix.Services.UserData.IBackupRestoreService>(),
                locator.GetInstance<RenreRix.Services.Library.ILibraryInstallationService>(), locator.GetInstance<RenreRix.Services.Core.ISideloadAggregatorService>(),
                locator.GetInstance<Bradano.Meps.XPlat.IO.IFileStorage>(), locator.GetInstance<Xamarin.Essentials.Interfaces.IPreferences>());

            // Each emitted selector opens its popup on the main thread; Select only starts the
            // Task, and nothing downstream awaits it.
            viewModel.SwitchStorageLocation
                .ObserveOn(RxApp.MainThreadScheduler)
                .Select((selectorViewModel) =>
                {
                    return ShowSelectorMenuAsync(selectorViewModel, StorageLocationView);
                })
                .Subscribe();

            // The interaction's input and the anchor view go to the action menu; SetOutput returns
            // the chosen action name to the view model's pending Handle call.
            viewModel.RequestDefaultEndAction.RegisterHandler(async context =>
            {
                var actionName = await popupService.DisplaySelectActionMenu(AppResources.EndActionChoose, context.Input, PlaylistsDefaultEndActionView);

                context.SetOutput(actionName);
            });

            viewModel.RequestStartAction.RegisterHandler(async context =>
            {
                var actionName = await popupService.DisplaySelectActionMenu(AppResources.StartActionChoose, context.Input, PlaylistsStartActionView);

                context.SetOutput(actionName);
            });

            viewModel.SwitchCatalog
                .ObserveOn(RxApp.MainThreadScheduler)
                .Select((selectorViewModel) =>
                {
                    return ShowSelectorMenuAsync(selectorViewModel, CatalogView);
                })
                .Subscribe();

            // The login dialog's labels are fixed English strings, while the action menus above
            // use AppResources.
            viewModel.AuthorizeCatalogServer.RegisterHandler(async context =>
            {
                var loginDialog = LoginDialog.Create()
                    .SetTitle("Catalog Login")
                    .SetMessage("Enter the login credentials.")
                    .SetLoginPlaceholder("Username")
                    .SetPasswordPlaceholder("Password")
                    .SetAcceptButton("Login")
                    .SetCancelButton("Cancel");

                var result = await Dialogs.LoginAsync(loginDialog);
                context.SetOutput(result);
            });

            viewModel.ShowAlert.RegisterHandler(async context =>
            {
                // SetOutput runs only after the alert's await completes, so the view model resumes
                // once the alert is closed.
                await Dialogs.AlertAsync(context.Input);
                context.SetOutput(Unit.Default);
            });

            viewModel.BackupFileCreated.RegisterHandler(async context =>
            {
                // context.Input is the path of the backup file the view model created, wrapped so
                // the save picker can take it.
                var fileResult = new FileResult(context.Input);

                await Services.FileSavePicker.SaveAsync(fileResult, new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                    { DevicePlatform.Android, new [] { "*/*" } },
                    { DevicePlatform.iOS, new [] { "org.jw.renrerix" }},
                    { DevicePlatform.UWP, new [] { ".renrerix" }}
                }), CreateBackupView);
                
                // Completes only after the save picker returns, so the view model's flow waits for
                // the save step.
                context.SetOutput(Unit.Default);
            });

            viewModel.SelecteRestoreLocation.RegisterHandler(async context =>
            {
                // The restore picker filters on the same per-platform types as the backup save.
                // Xamarin.Essentials returns null from PickAsync when the user cancels, and that
                // null is passed on as the output.
                var fileResult = await FilePicker.PickAsync(new PickOptions
                {
                    FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
                    {
                        { DevicePlatform.Android, new [] { "*/*" } },
                        { DevicePlatform.iOS, new [] { "org.jw.renrerix" }},
                        { DevicePlatform.UWP, new [] { ".renrerix" }}
                    })
                });

                context.SetOutput(fileResult);
            });

            // If the platform matches none of these cases, this throws, and because it runs inside
            // the constructor, the page cannot be created.
            DeviceOs GetOs()
            {
                var device = ServiceLocator.Current.GetInstance<IDevice>();
                // This check runs before the RuntimePlatform switch, so an iOS app running on a
                // Mac is reported as MacOs.
                if (device.IsiOSAppOnMac)
                {
                    return DeviceOs.MacOs;
                }

                switch (Device.RuntimePlatform)
                {
                    case global::Xamarin.Forms.Device.Android:
                        return DeviceOs.Android;
                    case global::Xamarin.Forms.Device.iOS:
                        return DeviceOs.Ios;
                    case global::Xamarin.Forms.Device.UWP:
                        return DeviceOs.Uwp;
                }

                throw new Exception($"Unknown platform {DeviceInfo.Platform}");
            }

            // All four document streams share one pipeline. SelectMany does not serialize them, so
            // a second emission can open another dialog before the first is dismissed.
            Observable.Merge(
                    viewModel.OpenOpenSourceLicenses,
                    viewModel.OpenTermsOfUse,
                    viewModel.OpenLicenseAgreement,
                    viewModel.OpenPrivacyPolicy
                )
                .SelectMany(async (webViewTextViewModel) =>
                {
                    var dialog = await ShowWebView(webViewTextViewModel);

                    await _popupService.WaitForDismissPopup(dialog);

                    return dialog;
                })
                .Subscribe();

            this.LoadOnAppearing(viewModel);
            // Set last, after every handler is registered, so commands fired through bindings find
            // their interactions handled.
            BindingContext = viewModel;
        }

        /// <summary>
        /// Adapts the helper call to the Task-returning shape that the Select pipelines above
        /// expect.
        /// </summary>
        async Task ShowSelectorMenuAsync(ISettingSelectorViewModel selectorViewModel, View popupView)
        {
            await BindSelectorViewModelToPopup(selectorViewModel, popupView);
        }
    }
}
