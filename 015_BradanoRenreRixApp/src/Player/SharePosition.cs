using System;
using System.Reactive;
using ReactiveUI;
using Bradano.RenreRix.App.Library;

namespace Bradano.RenreRix.App.Player
{
    /// <summary>
    /// Asks whether to share the link with the current position or without it.
    /// </summary>
    public interface IShareCurrentPositionPromptViewModel
    {
        string Title { get; }
        string StartAtLabel { get; }
        string SharedItemTitle { get; }
        string Thumbnail { get; }
        string IncludedMarkersLabel { get; }
        bool OptIn { get; set; }
        IObservable<IShareLinkViewModel> SharePositionRequested { get; }
        IObservable<Unit> ShareWithoutPositionRequested { get; }
        ReactiveCommand<Unit, Unit> Share { get; }
        ReactiveCommand<Unit, Unit> Cancel { get; }
    }

    /// <summary>
    /// What a marker needs to build the share prompt: the item's title and its thumbnail.
    /// </summary>
    public sealed class SharePositionDialogRequest
    {
        public SharePositionDialogRequest(string title, IObservable<string> thumbnail)
        {
            Title = title;
            Thumbnail = thumbnail;
        }

        public string Title { get; }

        public IObservable<string> Thumbnail { get; }
    }
}
