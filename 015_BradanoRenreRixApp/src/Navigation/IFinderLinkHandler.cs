/*
 * Turns a URI into a navigation request. The request exposes one observable per possible
 * destination: video player, publication table of contents, Bible book, Bible or download prompt.
 * Its Load takes the dialog interactions and reports success as a bool.
 */
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Player;
using Bradano.RenreRix.App.Publications;
using Bradano.RenreRix.App.Publications.Toc;
using Bradano.RenreRix.App.ViewModels.Bible;

namespace Bradano.RenreRix.App.Navigation
{
    public interface IFinderLinkHandler
    {
        Task<INavigationRequest> TryHandleFinderLink(Uri uri);
    }

    public interface INavigationRequest
    {
        IObservable<IPlayerViewModel> PlayVideo { get; }
        IObservable<IPublicationTocViewModel> NavigateToToc { get; }
        IObservable<IBibleBookTocViewModel> NavigateToBibleBook { get; }
        IObservable<IBibleViewModel> NavigateToBible { get; }
        IObservable<IDownloadPublicationPromptViewModel> PromptPublicationDownload { get; }
        Task<bool> Load(IDialogInteractionViewModel interactions);
    }
}
