/*
 * Backs the prompt shown before sharing a player item, letting the user opt in to starting the
 * shared link at the current position. Executing Share emits on exactly one of two streams, chosen
 * by OptIn at that moment: with position it calls the link factory, without it emits a plain
 * signal. The thumbnail starts as a default image and is replaced by the first image the thumbnail
 * stream delivers. The extension method builds the prompt from a share request's title and
 * thumbnail.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;

using ReactiveUI;
using ReactiveUI.Fody.Helpers;

using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Player;
using Bradano.RenreRix.App.Player.Markers;
using Bradano.RenreRix.App.Strings;

namespace Bradano.RenreRix.App.ViewModels.Player
{
    public sealed class ShareCurrentPositionPromptViewModel : ReactiveObject, IShareCurrentPositionPromptViewModel
    {
        public ShareCurrentPositionPromptViewModel(string sharedItemTitle, IObservable<string> thumbnail, string optInLabel, Func<IShareLinkViewModel> createLinkForPosition, params string[] includedMarkers)
        {
            Title = AppResources.action_open_in_share;
            Thumbnail = "default_document.png";
            Share = ReactiveCommand.Create(() => Unit.Default);
            Cancel = ReactiveCommand.Create(() => Unit.Default);

            SharedItemTitle = sharedItemTitle;
            // A null opt-in label means no "start at" text; otherwise the label replaces the
            // {marker} placeholder in the resource string.
            StartAtLabel = optInLabel == null ? null : AppResources.label_share_start_at.Replace("{marker}", optInLabel);
            // The link factory runs on every opted-in Share execution, so the link reflects the
            // position at share time rather than at construction.
            SharePositionRequested = Share.Where(_ => OptIn).Select(_ => createLinkForPosition());
            ShareWithoutPositionRequested = Share.Where(_ => !OptIn);
            // A single marker gives an empty label; three markers are grouped two per group by
            // LabelMaker.
            IncludedMarkersLabel = includedMarkers.Length > 1 ? LabelMaker.CreateGroupedLabel(numberPerGroup: 2, labels: includedMarkers) : string.Empty;

            // Only the first image is taken; if the stream never emits, the default thumbnail
            // stays.
            thumbnail.Take(1).Subscribe(image => Thumbnail = image);
        }

        public string Title { get; }

        public string StartAtLabel { get; }

        public string SharedItemTitle { get; }

        [Reactive]
        public string Thumbnail { get; private set; }

        public string IncludedMarkersLabel { get; }

        [Reactive]
        public bool OptIn { get; set; }

        public IObservable<IShareLinkViewModel> SharePositionRequested { get; }
        public IObservable<Unit> ShareWithoutPositionRequested { get; }

        public ReactiveCommand<Unit, Unit> Share { get; }
        public ReactiveCommand<Unit, Unit> Cancel { get; }
    }

    public static class SharePositionDialogRequestEx
    {
        /// <summary>
        /// Uses the request's title and thumbnail stream, leaving the opt-in label, link factory
        /// and markers to the caller.
        /// </summary>
        public static ShareCurrentPositionPromptViewModel CreateViewModel(this SharePositionDialogRequest request, string optInLabel, Func<IShareLinkViewModel> createLinkForPosition, params string[] includedMarkers)
        {
            return new ShareCurrentPositionPromptViewModel(request.Title, request.Thumbnail, optInLabel, createLinkForPosition, includedMarkers);
        }
    }
}
