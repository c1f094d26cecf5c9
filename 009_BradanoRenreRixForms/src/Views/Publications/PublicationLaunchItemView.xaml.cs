/*
 * Grid-based view whose layout comes from its paired XAML, compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Bradano.Meps.XPlat.Media.Models;

using Bradano.RenreRix.Forms.Views;

namespace Bradano.RenreRix.Forms.Views.Publications
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class PublicationLaunchItemView : Grid
	{
		public PublicationLaunchItemView()
		{
			// Builds the children declared in the XAML; without this call the grid stays empty.
			InitializeComponent();
		}
	}
}
