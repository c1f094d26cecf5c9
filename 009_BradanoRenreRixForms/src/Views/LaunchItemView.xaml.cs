/*
 * Code-behind for a Grid whose children are built from its XAML markup.
 */
using Xamarin.Forms;
namespace Bradano.RenreRix.Forms.Views
{
    public partial class LaunchItemView : Grid
    {
        public LaunchItemView()
        {
            // Child elements and named fields exist only after this call.
            InitializeComponent();
        }
    }
}
