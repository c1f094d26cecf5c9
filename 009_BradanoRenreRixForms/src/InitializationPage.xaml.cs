/*
 * Xamarin.Forms content page whose constructor loads its XAML-declared layout.
 */
namespace Bradano.RenreRix.Forms
{
	public partial class InitializationPage : global::Xamarin.Forms.ContentPage
	{
		public InitializationPage()
		{
			this.InitializeComponent();
		}
	}
}
