/*
 * Describes one item the player plays: its title, its main source, its alternative sources keyed
 * by an integer, its length, and its markers through the collection it extends. The ShareLink and
 * ShareFile commands sit beside observables that the view subscribes to for links, files and the
 * position prompt.
 */
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Reactive;
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Media;
using Bradano.RenreRix.App.Player.Markers;

namespace Bradano.RenreRix.App.Player
{
    public interface IPlayerItemViewModel : ICollectionViewModel<IMediaMarkerViewModel>
    {
        public string Title { get; }
        public PlayerMediaSource Source { get; }
        public IReadOnlyDictionary<int, PlayerMediaSource> SourceResolutions { get; }
        public TimeSpan Duration { get; }
        IObservable<IShareLinkViewModel> ShareLinkRequested { get; }
        IObservable<IShareFileViewModel> ShareFileRequested { get; }
        IObservable<IShareCurrentPositionPromptViewModel> ShowShareCurrentPositionPrompt { get; }
        ReactiveCommand<Unit, Unit> ShareLink { get; }
        ReactiveCommand<Unit, Unit> ShareFile { get; }
    }
}
