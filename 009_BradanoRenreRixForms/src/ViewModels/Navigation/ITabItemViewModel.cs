using Bradano.RenreRix.App.Navigation;
using Bradano.RenreRix.Forms.Navigation;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.ViewModels.Navigation
{
    /// <summary>
    /// One tab of the main navigation: its page, title and icon, and its navigation stack.
    /// </summary>
    public interface ITabItemViewModel
    {
        NavigationTab Tab { get; }
        string Title { get; }
        NavigationPage Content { get; }
        bool IsSelected { get; set; }
        FileImageSource CurrentIcon { get; }
        NavigationState NavigationState { get; }
        void SetDarkMode(bool enabled);
    }
}
