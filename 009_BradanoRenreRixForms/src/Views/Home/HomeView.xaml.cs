using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Bradano.RenreRix.Forms.Views.Home 
{
    public partial class HomeView : ContentView
	{
		public HomeView ()
		{
			// The markup declares no children, so Content stays null after loading.
			InitializeComponent ();
		}
    }
}
