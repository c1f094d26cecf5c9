/*
 * Code-behind for a Grid-based view; its constructor only loads the layout declared in XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;

using Bradano.RenreRix.Forms.Resources;


namespace Bradano.RenreRix.Forms.Views.Library
{
    public partial class DownloadProgressView : Grid
    {
        public DownloadProgressView()
        {
            this.InitializeComponent();
        }
    }
}
