/*
 * A Grid view built from compiled XAML that clears a ListView's selected item after each pick, so
 * no row stays selected.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Bradano.RenreRix.Forms.Views.Publications
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PublicationLanguageSelectorView : Grid
    {
        public PublicationLanguageSelectorView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Clearing the selection raises this event again with a null item, and setting null a
        /// second time changes nothing, so it stops there.
        /// </summary>
        public void OnSelected(object sender, SelectedItemChangedEventArgs e)
        {
            ((ListView)sender).SelectedItem = null;
        }
    }
}
