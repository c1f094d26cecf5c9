using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive.Concurrency;
using System.Threading;
using Android.App;
using Android.Content;
using Android.OS;
using CommonServiceLocator;
using ReactiveUI;
using Splat;
using Bradano.Meps.XPlat.Core.IO;
using Bradano.Meps.XPlat.IO;
using Bradano.Meps.XPlat.Media.Forms;
using Bradano.RenreRix.App.Navigation;
using Bradano.RenreRix.Forms;
using Bradano.RenreRix.Droid.Services;
using Bradano.RenreRix.Forms.Services;
using Bradano.RenreRix.Forms.Services.Dialog;
using Bradano.RenreRix.Forms.Services.Popup;
using Bradano.RenreRix.Forms.Services.Share;
using Bradano.RenreRix.IO;
using Bradano.RenreRix.Services.Core;
using Xamarin.Forms.Platform.Android;

namespace Bradano.RenreRix.Droid
{
    /// <summary>
    /// The activity the launcher starts; files shared to the app and finder links open it too. The
    /// app is made once: a later activity only hands its intent to the running app.
    /// </summary>
    [Activity(Label = "RenreRix", MainLauncher = true)]
    [IntentFilter(new[] { Intent.ActionSend, Intent.ActionSendMultiple }, DataMimeType = "*/*")]
    [IntentFilter(new[] { Intent.ActionView }, DataScheme = "https", DataPathPrefix = "/finder")]
    public class MainActivity : FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            if (!(Xamarin.Forms.Application.Current is Forms.App app))
            {
                global::Xamarin.Forms.Forms.Init(this, savedInstanceState);
                // ReactiveUI's main thread is this, the UI thread; what is scheduled there from it runs at once,
                // so a request raised while an item view runs a command reaches the handlers it attached for that run.
                RxApp.MainThreadScheduler = new SynchronizationContextScheduler(SynchronizationContext.Current, false);
                PlayerFastRenderer.Init();

                AppDependencies.SetLocatorProvider();
                AppDependencies.Resolver.RegisterConstant<IPopupService>(new PopupService());
                AppDependencies.Resolver.RegisterConstant<IDialogPresenter>(new DialogPresenter());
                AppDependencies.Resolver.RegisterConstant<IShare>(new XamarinEssentialsShare());
                AppDependencies.Resolver.RegisterConstant<IDevice>(new DeviceAndroid(this));
                AppDependencies.Resolver.RegisterConstant<IFileSavePicker>(new FileSavePickerAndroid());
                AppDependencies.Initialize();

                app = new Forms.App();
                LoadApplication(app);
            }

            Receive(Intent, app);
        }

        /// <summary>
        /// Shared files are copied into the temporary folder and installed once the app is onboarded;
        /// a finder link is followed then.
        /// </summary>
        private async void Receive(Intent intent, Forms.App app)
        {
            if (intent.Action == Intent.ActionSend || intent.Action == Intent.ActionSendMultiple)
            {
                var files = new List<IFile>();
                foreach (var uri in intent.ExtractUris())
                {
                    var path = Path.Combine(RenviniaFileStorage.TempFolderPath, uri.ExtractFileProperties(this).Filename);
                    using (var input = ContentResolver.OpenInputStream(uri))
                    using (var output = File.Create(path))
                    {
                        await input.CopyToAsync(output);
                    }

                    files.Add(await ServiceLocator.Current.GetInstance<IFileStorage>().GetFile(path));
                }

                // Posted as the app's own picks: nothing drains the share-sourced buffer, which keeps
                // media files only; the app-sourced files are installed once the app is onboarded.
                if (files.Count > 0)
                {
                    ServiceLocator.Current.GetInstance<ISideloadAggregatorService>().Post(files, SideloadSource.Application);
                }
            }
            else if (intent.Action == Intent.ActionView && intent.Data != null)
            {
                app.RunAtState(AppState.Onboarded, async () =>
                {
                    var request = await new FinderLinkHandler().TryHandleFinderLink(new Uri(intent.Data.ToString()));
                    if (request != null)
                    {
                        app.HandleFinderLinkNavigation(request);
                    }
                });
            }
        }
    }
}
