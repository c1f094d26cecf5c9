/*
 * Pops the top popup only when the popup stack is not empty; otherwise it returns an already
 * completed task, so calling it with no popup open does nothing.
 */
using System.Threading.Tasks;
using Rg.Plugins.Popup.Contracts;

namespace Bradano.RenreRix.Forms.Extensions
{
    public static class PopupNavigationEx
    {
        public static Task PopSafelyAsync(this IPopupNavigation popup, bool animate = false)
        {
            return popup.PopupStack.Count > 0
                ? popup.PopAsync(animate)
                : Task.CompletedTask;
        }
    }
}
