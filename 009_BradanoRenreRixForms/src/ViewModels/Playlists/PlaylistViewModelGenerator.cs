/*
 * Builds playlist view models on request. The constructor only stores its optional dependencies in
 * a closure. Each CreatePlaylistViewModelAsync call awaits the local cache folder, then builds a
 * PlaylistViewModel, resolving each dependency that was passed as null from ServiceLocator.Current
 * at that moment.
 */
using System;
using System.Threading.Tasks;
using CommonServiceLocator;
using Plugin.Connectivity.Abstractions;
using Plugin.Settings.Abstractions;
using Prism.Events;
using Bradano.RenreRix.Core.IO;
using Bradano.RenreRix.Forms.Services.Playlists;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Services.UserData;
using Bradano.Meps.RenreRix.Userdata.Playlists;

namespace Bradano.RenreRix.Forms.ViewModels.Playlists
{
    public sealed class PlaylistViewModelGenerator : IPlaylistViewModelGenerator
    {
        /// <summary>
        /// Closure over the constructor arguments, so the generator itself keeps no other state.
        /// </summary>
        private readonly Func<IPlaylist, Task<IPlaylistViewModel>> _createAsync;

        /// <summary>
        /// Every dependency is optional. Null ones are not resolved here but on each creation, so
        /// the service locator has to be set up only by the first call, not when the generator is
        /// built.
        /// </summary>
        public PlaylistViewModelGenerator(IPlaylistItemInfoLoader infoLoader = null,
                                          IPlaylistItemAdder playlistItemAdder = null,
                                          IPlaylistSelectorViewModelGenerator playlistSelectorGenerator = null,
                                          IPublicationCollection publicationCollection = null,
                                          IEventAggregator eventAggregator = null,
                                          IBackupRestoreService backupRestoreService = null,
                                          IConnectivity connectivity = null,
                                          ISettings settings = null,
                                          IPlaylistPreferences playlistPreferences = null)
        {
            _createAsync = async (playlist) =>
            {
                // Looked up anew on each call rather than stored, and passed to the view model as
                // its private root folder.
                var privateRoot = await FileStorage.GetKnownFolderAsync(KnownFolder.LocalCache);

                return new PlaylistViewModel(playlist,
                                             privateRoot,
                                             infoLoader ?? ServiceLocator.Current.GetInstance<IPlaylistItemInfoLoader>(),
                                             playlistItemAdder ?? ServiceLocator.Current.GetInstance<IPlaylistItemAdder>(),
                                             playlistSelectorGenerator ?? ServiceLocator.Current.GetInstance<IPlaylistSelectorViewModelGenerator>(),
                                             publicationCollection ?? ServiceLocator.Current.GetInstance<IPublicationCollection>(),
                                             eventAggregator ?? ServiceLocator.Current.GetInstance<IEventAggregator>(),
                                             backupRestoreService ?? ServiceLocator.Current.GetInstance<IBackupRestoreService>(),
                                             connectivity ?? ServiceLocator.Current.GetInstance<IConnectivity>(),
                                             settings ?? ServiceLocator.Current.GetInstance<ISettings>(),
                                             playlistPreferences ?? ServiceLocator.Current.GetInstance<IPlaylistPreferences>());
            };
        }

        /// <summary>
        /// Hands the playlist straight to the stored closure and returns its task unchanged.
        /// </summary>
        public Task<IPlaylistViewModel> CreatePlaylistViewModelAsync(IPlaylist playlist) => _createAsync(playlist);
    }
}
