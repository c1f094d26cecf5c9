/*
 * Shows dialogs, either unanchored, anchored to a view, or anchored to a page toolbar item by
 * index; dismisses them; and reports dismissals as an observable.
 */
using System;
using System.Reactive;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Services.Dialog
{
    public interface IDialogService
    {
        IObservable<Unit> Dismissed { get; }
        Task ShowAsync(IDialog dialog);
        Task ShowAsync(IDialog dialog, IViewController anchor);
        Task ShowAsync(IDialog dialog, IPageController anchor, int anchorToolbarItemIndex);
        Task DismissAsync();
    }
}
