/*
 * Shows languages bound to the injected filterable view model and clears any list selection as
 * soon as it is made.
 */
using Bradano.RenreRix.App;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Views
{
    public partial class LanguageSelectorView : Grid
    {
        public LanguageSelectorView(IFilterableCollectionViewModel<ILanguageViewModel> viewModel)
        {
            InitializeComponent();

            BindingContext = viewModel;
        }

        /// <summary>
        /// Nulling the selection lets the same row be selected again; sender must be a ListView or
        /// the cast throws.
        /// </summary>
        public void OnSelected(object sender, SelectedItemChangedEventArgs e)
        {
            ((ListView)sender).SelectedItem = null;
        }
    }
}
