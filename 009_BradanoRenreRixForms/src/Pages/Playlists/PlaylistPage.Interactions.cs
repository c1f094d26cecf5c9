/*
 * Runs the playlist page's user flows: importing sideloaded files, opening the player or returning
 * to the root page, and answering each playlist item's Inform and Prompt interactions. Several
 * files go through a popup page whose view model imports each one with the same single-file import
 * used when only one file arrives. Command subscriptions live in the page's _disposables. Item
 * handlers are rebound whenever the child collection changes, and they are cleared for every item
 * while one handler's dialog runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Prism.Events;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Splat;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Playlists;
using Bradano.RenreRix.App.ViewModels.Navigation;
using Bradano.RenreRix.App.ViewModels.Settings;
using Bradano.RenreRix.App.ViewModels.Sideloading;
using Bradano.RenreRix.Forms.Extensions;
using Bradano.RenreRix.Forms.Interactions;
using Bradano.RenreRix.Forms.Pages.Sideloading;
using Bradano.Meps.XPlat.IO;
using Bradano.Meps.XPlat.Plugins;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Bradano.RenreRix.Forms.Pages.Playlists
{
    public partial class PlaylistPage
    {
        private async Task HandleSideloadedFilesAsync(IList<IFile> files)
        {
            if (BindingContext is IPlaylistViewModel viewModel)
            {
                // A single file skips the popup and is imported directly through the playlist's
                // ImportItem command.
                if (files.Count > 1)
                {
                    var sideloadViewModel = new SideloadMediaViewModel(
                        files.ToList(),
                        file => HandleSideloadMediaFileAsync(viewModel, file));
                    // The completion stream is taken before loading starts. Awaiting Take(1) then
                    // waits for the first completion signal before the popup is closed.
                    var observable = sideloadViewModel.SideloadingCompleted;
                    var page = new SideloadMediaPage(sideloadViewModel);
                    await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(page);
                    await sideloadViewModel.TryLoadingAsync();
                    await observable.Take(1);
                    await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopSafelyAsync(false).ConfigureAwait(false);
                    // The page is disposed only after the popup has been popped.
                    page.Dispose();
                }
                else
                {
                    await HandleSideloadMediaFileAsync(viewModel, files[0]);
                }
            }
        }

        /// <summary>
        /// Imports one file into the playlist as the file pickers do; true when it was added.
        /// </summary>
        private static async Task<bool> HandleSideloadMediaFileAsync(IPlaylistViewModel viewModel, IFile file) =>
            await viewModel.ImportItem.Execute(new PlaylistItemImport(file.OpenRead, file.Path, file.Name, null));

        private void BindInteractions(IPlaylistViewModel viewModel)
        {
            var eventAggregator = Locator.Current.GetService<IEventAggregator>();

            // Each PlayItem value pushes the player page. SelectMany lets each navigation task run
            // as its value arrives, and the subscription ends when the page's _disposables are
            // disposed.
            viewModel.PlayItem
                     .SelectMany(args => Navigation.PushPlayerAsync(args.Player, false, true, args.OpenInTrimMode)
                                                   .ToObservable())
                     .Subscribe()
                     .DisposeWith(_disposables);

            // Each Exit value pops the navigation stack back to the root page.
            viewModel.Exit
                     .SelectMany(_ => Navigation.PopToRootAsync().ToObservable())
                     .Subscribe()
                     .DisposeWith(_disposables);

            // Only collections that arrive after the view model has loaded are bound. Each new
            // ChildViewModels value gets its own disposable set, owned by the page, which is
            // rebound on every collection change event and released when a newer value comes.
            viewModel.WhenAnyValue(x => x.ChildViewModels)
                     .Where(_ => _viewModel.HasLoaded)
                     .Select(_ => new CompositeDisposable().DisposeWith(_disposables))
                     .Select(interactionsDisposables => Observable.Merge(
                         Observable.Return(interactionsDisposables),
                         viewModel.CollectionChangedEvents.Select(_ => interactionsDisposables))
                         .Finally(interactionsDisposables.Dispose))
                     .Switch()
                     .Subscribe(interactionsDisposables =>
                     {
                         // Every rebind for one ChildViewModels value reuses the same disposable
                         // set, so its Clear drops that set's earlier registrations before new
                         // ones are made.
                         BindInteractions(viewModel.ChildViewModels, interactionsDisposables);
                     })
                     .DisposeWith(_disposables);

            // Every Appearing event resets both override sentinels to null, so any value they hold
            // is cleared when the page appears again.
            Observable.FromEventPattern(h => Appearing += h, h => Appearing -= h)
                      .Subscribe(_ =>
                      {
                          _offlineModeOverriddenSentinel = null;

                          _streamOverCellularOverriddenSentinel = null;
                      })
                      .DisposeWith(_disposables);

            // The binding work happens eagerly when this is called. The returned observable only
            // emits one Unit, so subscribing to it does not redo anything.
            IObservable<Unit> BindInteractions(
                IReadOnlyCollection<IPlaylistItemViewModel> interactionViewModels,
                CompositeDisposable interactionsDisposables)
            {
                // Clearing first leaves each item with at most one Inform and one Prompt handler
                // from this set.
                interactionsDisposables.Clear();

                foreach (var item in interactionViewModels)
                {
                    item.Inform
                        .RegisterHandler(async interaction =>
                        {
                            // Clearing before the dialog unregisters every item's handlers, so no
                            // other interaction from this collection is handled while this one is
                            // open. The call below registers them again once the dialog finishes.
                            interactionsDisposables.Clear();
                            await HandleInformAsync(interaction, item);

                            BindInteractions(interactionViewModels, interactionsDisposables)
                                .ObserveOn(RxApp.TaskpoolScheduler)
                                .Subscribe();
                        })
                        .DisposeWith(interactionsDisposables);

                    item.Prompt
                        .RegisterHandler(async interaction =>
                        {
                            interactionsDisposables.Clear();
                            // Prompts go to the network gate dialog, using the event aggregator
                            // that was resolved once when the view model was bound.
                            await HandleNetworkGateDialogAsync(interaction, eventAggregator);

                            BindInteractions(interactionViewModels, interactionsDisposables)
                                .ObserveOn(RxApp.TaskpoolScheduler)
                                .Subscribe();
                        })
                        .DisposeWith(interactionsDisposables);
                }

                return Observable.Return(Unit.Default);
            }
        }
    }
}
