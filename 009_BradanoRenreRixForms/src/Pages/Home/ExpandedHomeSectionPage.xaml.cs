/*
 * Hosts an expanded home section and, once bound to a library item collection view model, routes
 * the reactive requests of its media and publication items to page navigation, popups, share
 * sheets and dialogs. Whenever the view model's Media or Publications groups change, the groups
 * are flattened into one item stream and Switch follows the latest collection. Each pipeline then
 * either reacts to per-item observables or registers per-item interaction handlers. All
 * subscriptions and handler registrations collect in one CompositeDisposable, which Dispose
 * releases; nothing in the page calls Dispose itself.
 */
using ReactiveUI;
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Media;
using Bradano.RenreRix.App.Playlists;
using Bradano.RenreRix.App.Publications;
using Bradano.RenreRix.App.Publications.Toc;
using Bradano.RenreRix.Forms.Extensions;
using Bradano.RenreRix.Forms.Interactions;
using Bradano.RenreRix.Forms.Markup;
using Bradano.RenreRix.Forms.Pages.Player;
using Bradano.RenreRix.Forms.Pages.Playlists;
using Bradano.RenreRix.Forms.Pages.Publications;
using Bradano.Meps.XPlat.Core.FileBrokerage;
using Bradano.Meps.XPlat.Plugins;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Bradano.RenreRix.Forms.Pages.Home
{
    public partial class ExpandedHomeSectionPage : ContentPage, IDisposable
    {
        /// <summary>
        /// Receives every subscription and every interaction handler registration made in
        /// OnBindingContextChanged, so a single Dispose ends them all.
        /// </summary>
        private readonly CompositeDisposable _disposables = new CompositeDisposable();

        public ExpandedHomeSectionPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Passes straight through to the HomeView element from the XAML and keeps no state of its
        /// own.
        /// </summary>
        public bool SimpleDisplay
        {
            get
            {
                return HomeView.SimpleDisplay;
            }
            set
            {
                HomeView.SimpleDisplay = value;
            }
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // With any other binding context the page gets no language toolbar item and no
            // subscriptions.
            if (!(BindingContext is ILibraryItemCollectionViewModel viewModel))
            {
                return;
            }

            ToolbarItems.Add(new ToolbarItem(global::Bradano.RenreRix.App.Strings.AppResources.action_languages, ResourcePathExtension.ToPlatformPath("appbar_language.png", false), () =>
            {
                // Reads CanExecute only once; the command runs only when that first value is true,
                // and the selector it yields is shown as a dialog.
                viewModel.Language.SelectLanguage.CanExecute
                    .FirstAsync()
                    .Where(b => b)
                    .SelectMany(b => viewModel.Language.SelectLanguage.Execute())
                    .SelectMany(selector => selector.ShowAsDialog())
                    .Subscribe();
            }));

            // WhenAnyValue emits the current Media value and every replacement, and each one
            // becomes a flat sequence of items.
            var mediaObservable = viewModel
                .WhenAnyValue(vm => vm.Media)
                .Select(mediaGroups => mediaGroups.SelectMany(group => group).ToObservable())
                .Switch();

            // ObserveOn moves delivery to the main thread because the share sheet is UI work.
            mediaObservable.SelectMany(item => item.MediaItem.ShareFile)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(share =>
                {
                    ShareHelper.Show(share, this);
                })
                .DisposeWith(_disposables);

            // Each play request yields a player that is wrapped in a new PlayerPage and pushed;
            // SelectMany waits for the push task.
            mediaObservable.SelectMany(video => video.MediaItem.PlayRequested)
                .ObserveOn(RxApp.MainThreadScheduler)
                .SelectMany(player => Navigation.PushAsync(new PlayerPage(player)).ToObservable())
                .Subscribe()
                .DisposeWith(_disposables);

            mediaObservable.SelectMany(item => item.MediaItem.SelectPlaylistRequested)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Select(async vm =>
                {
                    await vm.LoadChildrenAsync();
                    await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(new PlaylistSelectorPage() { BindingContext = vm });
                })
                .Subscribe()
                .DisposeWith(_disposables);

            // On iOS these import interactions get no handler from this page.
            if (Device.RuntimePlatform != Device.iOS)
            {
                mediaObservable.Select(item => item.MediaItem.MediaImport.ImportFile.RegisterHandler(async interaction =>
                {
                    // A Cancelled brokered file state maps to MediaImportResult.Cancelled, and
                    // every other state maps to Success.
                    await interaction.HandleImportAsync(result => result.BrokeredFileState == BrokeredFileState.Cancelled ? MediaImportResult.Cancelled : MediaImportResult.Success);
                }))
                .Subscribe()
                .DisposeWith(_disposables);
            }

            var publicationObservable = viewModel
                .WhenAnyValue(vm => vm.Publications)
                .Select(groups => groups.SelectMany(group => group).ToObservable())
                .Switch();

            publicationObservable.SelectMany(pub => pub.Publication.NavigateToPublication)
                .ObserveOn(RxApp.MainThreadScheduler)
                .SelectMany(toc => Navigation.PushAsync(new PublicationTocPage(toc)).ToObservable())
                .Subscribe()
                .DisposeWith(_disposables);

            // Merges three informs into one stream of title and interaction pairs: the
            // publication's, the media item's and the media import's. This lets the inform handler
            // show the title of the item that raised it.
            publicationObservable.Select(item => (Title: item.Publication.Title, item.Publication.Inform))
                .Merge(mediaObservable.Select(item => (Title: item.MediaItem.Title, item.MediaItem.Inform)))
                .Merge(mediaObservable.Select(item => (Title: item.MediaItem.Title, item.MediaItem.MediaImport.Inform)))
                .Select(args => args.Inform.RegisterHandler(interaction =>
                {
                    return PromptHandlers.HandleInformAsync(interaction, args.Title);
                }))
                .Subscribe(promptDisposable =>
                {
                    // Each handler registration is kept until the page is disposed.
                    promptDisposable.DisposeWith(_disposables);
                })
                .DisposeWith(_disposables);

            // The PendingUpdate and AssociatedMedia prompts get dedicated handling here,
            // and every other prompt goes to the gatekeeper handler.
            publicationObservable.Select(item => item.Publication.Prompt)
                .Merge(mediaObservable.Select(item => item.MediaItem.Prompt))
                .Select(prompt => prompt.RegisterHandler(async interaction =>
                {
                    switch (interaction.Input)
                    {
                        case PromptDialog.PendingUpdate:
                            // The pending update prompt shows the section's title, not the item's.
                            await PromptHandlers.HandlePendingUpdatePromptAsync(interaction, viewModel.Title);
                            break;
                        case PromptDialog.AssociatedMedia:
                            var confirmResult = await Dialogs.ConfirmAsync(ConfirmDialog.Create().DeletePublicationPrompt());
                            // An accepted confirmation answers Yes, and anything else answers
                            // Cancel.
                            interaction.SetOutput(confirmResult.Accepted ? PromptOption.Yes : PromptOption.Cancel);
                            break;
                        default:
                            await PromptHandlers.HandleGatekeeperPromptAsync(interaction);
                            break;
                    }
                }))
                .Subscribe(promptDisposable =>
                {
                    promptDisposable.DisposeWith(_disposables);
                })
                .DisposeWith(_disposables);

            // Share links from publications and media both use the same share sheet as shared
            // files.
            publicationObservable.SelectMany(item => item.Publication.ShareLink)
                .Merge(mediaObservable.SelectMany(item => item.MediaItem.ShareLink))
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(share =>
                {
                    ShareHelper.Show(share, this);
                })
                .DisposeWith(_disposables);
        }

        /// <summary>
        /// Ends every pipeline and handler registration that OnBindingContextChanged set up.
        /// </summary>
        public void Dispose()
        {
            _disposables.Dispose();
        }
    }
}
