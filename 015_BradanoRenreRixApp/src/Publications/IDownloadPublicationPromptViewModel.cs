using System;
using System.Reactive;
using ReactiveUI;
using Bradano.RenreRix.App.Interaction;

namespace Bradano.RenreRix.App.Publications
{
    /// <summary>
    /// Asks to download a publication that a link needs, and shows the download's progress.
    /// </summary>
    public interface IDownloadPublicationPromptViewModel : IDialogInteractionViewModel
    {
        string Title { get; }
        string DownloadSize { get; }
        IObservable<IProgressViewModel> PublicationDownloadProgress { get; }
        ReactiveCommand<Unit, Unit> Download { get; }
        ReactiveCommand<Unit, Unit> Cancel { get; }
    }
}
