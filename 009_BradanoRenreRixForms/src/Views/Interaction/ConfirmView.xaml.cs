/*
 * A Grid whose constructor only loads the layout defined in its XAML.
 */
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Bradano.RenreRix.Forms.Views.Interaction 
{
    public partial class ConfirmView : Grid
	{
		public ConfirmView ()
		{
			InitializeComponent ();
		}
    }
}
