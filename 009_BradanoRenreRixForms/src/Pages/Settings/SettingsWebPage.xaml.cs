/*
 * A Xamarin.Forms page that only builds its content from the paired XAML markup.
 */
using Xamarin.Forms.Xaml;

namespace Bradano.RenreRix.Forms.Pages.Settings
{
    public partial class SettingsWebPage : Xamarin.Forms.ContentPage
    {
        public SettingsWebPage()
        {
            InitializeComponent();
        }
    }
}
