/*
 * Defines a video item's contract for the views that list it. Properties report its title,
 * language, download progress and button state. The view runs the commands and subscribes to the
 * observables to show the download or more menu, a share sheet, the playlist picker or the player.
 * MediaImport carries the interactions for filling the item from a picked file.
 */
using System;
using System.ComponentModel;
using System.Reactive;
using ReactiveUI;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Player;
using Bradano.RenreRix.App.Playlists;

namespace Bradano.RenreRix.App.Media
{
    /// <summary>
    /// A video that can be played, downloaded, imported, shared or added to a playlist. The
    /// Requested observables carry what the view shows next.
    /// </summary>
    public interface IMediaItemViewModel : IDialogInteractionViewModel, INotifyPropertyChanged, IDisposable
    {
        string Title { get; }
        string LanguageName { get; }
        double DownloadProgress { get; }
        /// <summary>
        /// Picks how the download button is drawn, as one of the LibraryItemVisualState values.
        /// </summary>
        LibraryItemVisualState VisualState { get; }
        ReactiveCommand<Unit, Unit> Select { get; }
        ReactiveCommand<Unit, Unit> ShowDownloadMenu { get; }
        ReactiveCommand<Unit, Unit> ShowMoreMenu { get; }
        IObservable<ISimpleOptionMenuViewModel> ShowDownloadMenuRequested { get; }
        IObservable<ISimpleOptionMenuViewModel> ShowMoreMenuRequested { get; }
        IObservable<IShareFileViewModel> ShareFile { get; }
        IObservable<IShareLinkViewModel> ShareLink { get; }
        IObservable<IPlaylistSelectorViewModel> SelectPlaylistRequested { get; }
        IObservable<IPlayerViewModel> PlayRequested { get; }
        /// <summary>
        /// ImportMedia returns a bool, and ImportFile has the view pick the file.
        /// </summary>
        IImportableMediaItem MediaImport { get; }
    }
}
