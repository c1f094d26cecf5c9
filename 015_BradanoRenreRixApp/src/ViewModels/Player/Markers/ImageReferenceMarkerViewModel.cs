/*
 * Wraps one image multimedia item as a reference marker for the player, and only the image parts
 * of the marker interface do any work. The caption, with CRLF pairs turned into spaces, becomes
 * the label. The image path is looked up lazily, once, and cached in one shared stream that both
 * Load and GoToMarker read. Load copies that path into ImagePath and sets HasImage. GoToMarker
 * builds an image viewer and pushes it out through OpenImage, while the other navigation streams
 * never emit and the time members throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Player;
using Bradano.RenreRix.App.Player.Images;
using Bradano.RenreRix.App.Player.Markers;
using Bradano.RenreRix.App.Playlists;
using Bradano.RenreRix.App.Publications;
using Bradano.RenreRix.App.Publications.Toc;
using Bradano.RenreRix.App.Services.Playlists;
using Bradano.RenreRix.App.ViewModels.Images;
using Bradano.RenreRix.App.ViewModels.Playlists;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.Meps.Jwpub.Entity;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Bradano.Meps.RenreRix.Userdata.Playlists;

namespace Bradano.RenreRix.App.ViewModels.Player.Markers
{
    public sealed class ImageReferenceMarkerViewModel : ReactiveObject, IDialogInteractionViewModel, IMediaMarkerViewModel
    {
        public Interaction<InformDialog, Unit> Inform { get; } = new Interaction<InformDialog, Unit>();
        public Interaction<PromptDialog, PromptOption> Prompt { get; } = new Interaction<PromptDialog, PromptOption>();

        [Reactive] public string ImagePath { get; private set; }
        [Reactive] public bool HasImage { get; set; }
        [Reactive] public bool Busy { get; private set; }

        public IMediaMarkerStyle Style { get; }

        public ImageReferenceMarkerViewModel(
            Multimedia media,
            IPublication publication,
            IPlaylistSelectorViewModelGenerator playlistSelectorGenerator,
            IPlaylistItemAdder playlistItemAdder)
        {
            // A caption such as "First\r\nSecond" becomes "First Second". A lone "\n" is not
            // matched by the exact "\r\n" search and stays as it is.
            Label = media.Caption.Replace("\r\n", " ");

            // Defer postpones GetImagePath until the first subscription. Replay(1).AutoConnect(1)
            // connects on that first subscriber and replays the single cached path and its
            // completion to every later one, so the path is computed at most once no matter how
            // often Load or GoToMarker run.
            var imagePath = Observable.Defer(() => Observable.Return(publication.GetImagePath(media)))
                                      .Replay(1)
                                      .AutoConnect(1);

            // The subject carries viewers from GoToMarker to OpenImage, and AsObservable hides it
            // so outside code can only listen, not push.
            Subject<IImageViewerViewModel> navigate = new Subject<IImageViewerViewModel>();
            OpenImage = navigate.AsObservable();

            // The playlist selector calls this back with the chosen playlist, and the adder then
            // receives this marker and that playlist.
            void AddToPlaylist(IPlaylist playlist, uint? position)
            {
                playlistItemAdder.AddImageFromMarkerAsync(this, playlist);
            }

            // Each run creates a new viewer from the label and the cached path and emits it on
            // OpenImage before the command yields Unit. The selector is passed as a factory, so it
            // is only created when the viewer invokes it.
            GoToMarker = ReactiveCommand.CreateFromObservable(() => imagePath
                       .Select(path => new ImageViewerViewModel(
                           Label,
                           path,
                           () => playlistSelectorGenerator.CreateAsync(AddToPlaylist))
                        )
                       .Do(viewer => navigate.OnNext(viewer))
                       .Select(e => Unit.Default));

            // ImagePath is assigned before HasImage, so anything reacting to HasImage already
            // finds the path set.
            void SetImage(string path)
            {
                ImagePath = path;
                HasImage = true;
            }

            // Take(1) ends each run after the first cached path, and SetImage runs in Do before
            // Unit is emitted. Subscribers to Load's result therefore see ImagePath already
            // updated.
            Load = ReactiveCommand.CreateFromObservable(() => imagePath
                                      .Take(1)
                                      .Do(SetImage)
                                      .Select(_ => Unit.Default));
        }

        public Interaction<InformDialog, Unit> GoToMediaAlert { get; } = new Interaction<InformDialog, Unit>();

        public IObservable<IImageViewerViewModel> OpenImage { get; }
        public string Label { get; }
        public string Subtitle { get; }
        public bool HasSubtitle { get; }
        /// <summary>
        /// An image reference has no position in a video, so reading any of these three timing
        /// members throws instead of returning a value.
        /// </summary>
        public TimeSpan Duration => throw new InvalidOperationException("Does not represent a video marker.");
        public TimeSpan Start => throw new InvalidOperationException("Does not represent a video marker.");
        public TimeSpan EndTransitionDuration => throw new InvalidOperationException("Does not represent a video marker.");
        public bool IsReference => true;
        public bool HasReferences => false;
        public IReferencesPreviewViewModel ReferencesPreview { get; }
        /// <summary>
        /// ReferencesShowing never emits, while References emits one empty sequence and completes
        /// at once.
        /// </summary>
        public IObservable<bool> ReferencesShowing => Observable.Never<bool>();
        public IObservable<IEnumerable<IMediaMarkerViewModel>> References => Observable.Return(Enumerable.Empty<IMediaMarkerViewModel>());
        public ReactiveCommand<Unit, Unit> GoToMarker { get; }
        public void SetReferencesShowing(bool showing) => throw new NotSupportedException();

        public IObservable<IPublicationTocViewModel> OpenPublication { get; } = Observable.Never<IPublicationTocViewModel>();
        public IObservable<IPlayerViewModel> OpenVideo { get; } = Observable.Never<IPlayerViewModel>();
        public IObservable<TimeSpan> Seek { get; } = Observable.Never<TimeSpan>();
        public MediaReferenceType? ReferenceType { get; } = MediaReferenceType.Image;

        public bool IsUnfocused { get; set; }

        /// <summary>
        /// The can-execute stream is constantly false, so this command reports that it can never
        /// run.
        /// </summary>
        public ReactiveCommand<Unit, Unit> ToggleShowReferences { get; } = ReactiveCommand.Create(() => { }, Observable.Return(false));

        public ReactiveCommand<Unit, Unit> Load { get; }

        public bool Selected { get; set; }

        [Reactive]
        public bool SelectionEnabled { get; set; }

        /// <summary>
        /// This command reports that it cannot execute, so sharing a position is unavailable for
        /// this marker.
        /// </summary>
        public ReactiveCommand<SharePositionDialogRequest, IShareCurrentPositionPromptViewModel> ShareLink { get; } = ReactiveCommand.Create<SharePositionDialogRequest, IShareCurrentPositionPromptViewModel>(
            _ => throw new InvalidOperationException(),
            Observable.Return(false));

        public IObservable<IDownloadPublicationPromptViewModel> PromptDownload { get; } = Observable.Never<IDownloadPublicationPromptViewModel>();
    }
}
