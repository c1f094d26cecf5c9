/*
 * Represents a reference attached to a marker, either a video or a content image, behind the same
 * marker interface, with zero timing and no nested references. Several interface members throw
 * here, so callers must check IsReference before reading them. Each factory makes a private
 * subject and a navigate delegate. For a video, the delegate awaits a player view model and pushes
 * it to NavigateTo. For an image, it builds an image viewer and pushes that to OpenImage.
 * GoToMarkerCommand runs the delegate with this instance as its dialog host, raises Busy around
 * the await, and stays disabled while SelectionEnabled is true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Bradano.RenreRix.Core.Commands;
using Bradano.RenreRix.Forms.Interactions;
using Bradano.RenreRix.Forms.ViewModels.Images;
using Bradano.RenreRix.Forms.ViewModels.Library.NextGen;
using Bradano.RenreRix.Forms.ViewModels.Playlists;
using Bradano.RenreRix.Forms.Services.Playlists;
using Bradano.Meps.XPlat.Core.Gatekeeper;

namespace Bradano.RenreRix.Forms.ViewModels.Player
{
    public sealed class MediaReferenceMarkerViewModel : ReactiveObject, IDialogInteractionViewModel, IGatekeeperClient, IMediaMarkerViewModel, ISelectable, INavigateTo<IPlayerViewModel>
    {
        /// <summary>
        /// Navigation receives this instance as its IDialogInteractionViewModel, so the callback
        /// can show dialogs through these interactions.
        /// </summary>
        public Interaction<InformDialog, Unit> Inform { get; } = new Interaction<InformDialog, Unit>();

        public Interaction<PromptDialog, PromptOption> Prompt { get; } = new Interaction<PromptDialog, PromptOption>();

        /// <summary>
        /// A null image path makes HasImage false, and null observables become Never, so
        /// subscribers simply receive nothing.
        /// </summary>
        private MediaReferenceMarkerViewModel(string title,
                                              MediaReferenceType referenceType,
                                              Func<IDialogInteractionViewModel, Task> navigate,
                                              string imagePath = null,
                                              IObservable<IPlayerViewModel> navigateToPlayer = null,
                                              IObservable<IImageViewerViewModel> navigateToImage = null)
        {
            Label = title;
            ReferenceType = referenceType;
            ImagePath = imagePath;
            // A path made only of whitespace counts as no image.
            HasImage = !String.IsNullOrWhiteSpace(imagePath);
            NavigateTo = navigateToPlayer ?? Observable.Never<IPlayerViewModel>();
            OpenImage = navigateToImage ?? Observable.Never<IImageViewerViewModel>();
            // The execution condition inverts SelectionEnabled, so the command can run only while
            // the list is not in selection mode, and a tap meant to select does not navigate.
            GoToMarkerCommand = ReactiveCommand.CreateFromTask(async () =>
                                                               {
                                                                   Busy = true;
                                                                   await navigate(this);
                                                                   Busy = false;
                                                               },
                                                               this.WhenAnyValue(vm => vm.SelectionEnabled)
                                                                   .Select(selectionMode => !selectionMode));
        }

        [Reactive]
        public bool Busy { get; private set; }

        [Reactive]
        public bool IsUnfocused { get; set; }

        [Reactive]
        public bool Selected { get; set; }

        [Reactive]
        public bool SelectionEnabled { get; set; }

        public IObservable<IPlayerViewModel> NavigateTo { get; }

        public IObservable<IImageViewerViewModel> OpenImage { get; }

        public string Label { get; }

        /// <summary>
        /// A reference has no timed span, so start and duration both read zero.
        /// </summary>
        public TimeSpan Duration => TimeSpan.Zero;

        public TimeSpan Start => TimeSpan.Zero;

        /// <summary>
        /// Reading this throws, so code that handles both kinds of marker must check IsReference
        /// first.
        /// </summary>
        public TimeSpan EndTransitionDuration => throw new InvalidOperationException("Does not represent a video marker.");

        public bool IsReference => true;

        public string ImagePath { get; }

        public bool HasImage { get; }

        public MediaReferenceType? ReferenceType { get; }

        public bool HasReferences => false;

        /// <summary>
        /// This property, ToggleShowReferencesCommand and SetReferencesShowing all throw
        /// NotSupportedException. HasReferences is always false here and can guard against reaching
        /// them.
        /// </summary>
        public IObservable<bool> ReferencesShowing => throw new NotSupportedException();

        /// <summary>
        /// Emits an empty sequence at once on every read, so subscribers get a list with no items.
        /// </summary>
        public IObservable<IEnumerable<IMediaMarkerViewModel>> References => Observable.Return(Enumerable.Empty<IMediaMarkerViewModel>());

        public ReactiveCommand<Unit, Unit> ToggleShowReferencesCommand => throw new NotSupportedException();

        public ReactiveCommand<Unit, Unit> GoToMarkerCommand { get; }

        public void SetReferencesShowing(bool showing)
        {
            throw new NotSupportedException();
        }

        public static MediaReferenceMarkerViewModel ForVideoReference(string title,
                                                                      string videoImage,
                                                                      Func<IDialogInteractionViewModel, Task<IPlayerViewModel>> getPlayerViewModel)
        {
            // Captured by the local function and exposed as NavigateTo; as a plain subject, only
            // its current subscribers see the player.
            var navigateSubject = new Subject<IPlayerViewModel>();

            async Task NavigateAsync(IDialogInteractionViewModel interactions)
            {
                var player = await getPlayerViewModel(interactions);

                // A null player emits nothing, so the command just finishes and no navigation
                // happens.
                if (player is not null)
                {
                    navigateSubject.OnNext(player);
                }
            }

            return new MediaReferenceMarkerViewModel(title,
                                                     MediaReferenceType.Video,
                                                     NavigateAsync,
                                                     videoImage,
                                                     navigateToPlayer: navigateSubject.AsObservable());
        }

        public static MediaReferenceMarkerViewModel ForContentImage(string title,
                                                                    string imagePath,
                                                                    IPlaylistSelectorViewModelGenerator playlistSelectorGenerator,
                                                                    IPlaylistItemAdder playlistItemAdder)
        {
            // Only CRLF pairs are replaced: "Line one\r\nLine two" becomes "Line one Line two",
            // and a lone "\n" is left as is.
            title = title.Replace("\r\n", " ");
            var navigateSubject = new Subject<IImageViewerViewModel>();
            // Declared first so that the lambda below can capture it; the lambda runs only when
            // the command executes, after the assignment has finished.
            MediaReferenceMarkerViewModel viewModel = null;
            viewModel = new MediaReferenceMarkerViewModel(
                title,
                MediaReferenceType.Image,
                _ =>
                {
                    // Each execution builds a new image viewer; the dialog-host argument is
                    // ignored.
                    navigateSubject.OnNext(new ImageViewerViewModel(
                                               title,
                                               imagePath,
                                               () => playlistSelectorGenerator.CreateAsync(
                                                                                           (playlist, position) =>
                                                                                           {
                                                                                               // The position argument is ignored; the image is
                                                                                               // added to the chosen playlist with this reference
                                                                                               // as its source.
                                                                                               playlistItemAdder.AddImageFromMarkerAsync(viewModel, playlist);
                                                                                           })));

                    // Completes synchronously, so Busy goes true and back to false within the same
                    // command run.
                    return Task.CompletedTask;
                },
                imagePath,
                navigateToImage: navigateSubject);
            return viewModel;
        }
    }
}
