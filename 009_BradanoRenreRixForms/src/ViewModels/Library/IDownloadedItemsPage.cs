/*
 * Page of downloaded items that keeps a current sort type, shows a sort menu anchored to a toolbar
 * item, and applies a chosen sort asynchronously.
 */
using System.Threading.Tasks;
using Bradano.RenreRix.Forms.ViewModels.Library.NextGen;
using Bradano.Meps.XPlat.Core.Gatekeeper;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.ViewModels.Library
{
    public interface IDownloadedItemsPage
    {
        DownloadedSortType CurrentSortType { get; }
        Task ShowSortMenuAsync(IPageController anchor, int anchorToolbarItemIndex);
        Task SetCurrentSortTypeAsync(DownloadedSortType sortType);
    }
}
