/*
 * Pushes a new PlayerPage, built from the view model and flags, onto the given navigation stack.
 */
using System.Threading.Tasks;
using Bradano.RenreRix.App.Player;
using Bradano.RenreRix.Forms.Pages.Player;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Extensions
{
    public static class NavigationExtensions
    {
        public static Task PushPlayerAsync(this INavigation navigation, IPlayerViewModel viewModel, 
            bool isNestedPlayer = false, bool allowTrimMode = false, bool openInTrimMode = false)
        {
            // The push is animated on every platform except UWP, and the caller gets PushAsync's
            // task back.
            bool animated = Device.RuntimePlatform != Device.UWP; 
            return navigation.PushAsync(new PlayerPage(viewModel,
                isNestedPlayer, allowTrimMode, openInTrimMode), animated);
        }
    }
}
