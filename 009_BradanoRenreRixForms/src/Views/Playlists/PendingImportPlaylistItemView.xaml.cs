/*
 * Defines a Grid whose child layout is declared in its paired XAML, which is compiled at build
 * time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace Bradano.RenreRix.Forms.Views.Playlists
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PendingImportPlaylistItemView : Grid
    {
        public PendingImportPlaylistItemView()
        {
            // Builds the XAML-declared children into this Grid; without this call the view stays
            // empty.
            InitializeComponent();
        }
    }
}
