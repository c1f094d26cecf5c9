/*
 * Grid-based view whose children are built from its companion XAML markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Bradano.RenreRix.Forms.Views.Media
{
    public partial class MediaLaunchItemView : Grid
    {
        public MediaLaunchItemView()
        {
            // Loads the XAML-declared content into this Grid.
            InitializeComponent();
        }
    }
}
