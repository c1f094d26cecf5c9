using System.Collections.Generic;
using System.Threading.Tasks;
using Bradano.RenreRix.Forms.Views.Popups;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Services.Popup
{
    /// <summary>
    /// Shows popup menus. The Show overloads answer the index of the button tapped, or null when
    /// the popup closed without a choice.
    /// </summary>
    public interface IPopupService
    {
        Task<int?> Show(IPopup popup, IViewController anchor);

        Task<int?> Show(IPopup popup, IPageController anchor, int anchorToolbarItemIndex);

        Task<int?> Show(IPopup popup, Page popupPage, ToolbarContext context = ToolbarContext.Top);

        /// <summary>
        /// Answers -1 when the popup closed without a choice.
        /// </summary>
        Task<int> ShowAsync(IPopup popup, View anchor);

        /// <summary>
        /// Answers the item tapped, or null when the menu closed without a choice.
        /// </summary>
        Task<string> DisplaySelectActionMenu(string title, IList<string> items, View anchor);

        /// <summary>
        /// Completes once the popup showing the dialog has been closed.
        /// </summary>
        Task WaitForDismissPopup(DialogPopup dialog);
    }
}
