using System;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using CommonServiceLocator;
using Bradano.RenreRix.App;
using Bradano.RenreRix.App.Home;
using Bradano.RenreRix.Forms.Interactions;
using Bradano.RenreRix.Forms.Services.Popup;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Bradano.RenreRix.Forms.Views.Home 
{
    public partial class HomeView : ContentView
	{
		public HomeView ()
		{
			InitializeComponent ();
		}

		/// <summary>
		/// The week selector lists the weeks on offer; the week picked is selected, closing the menu
		/// without a choice keeps the current one.
		/// </summary>
		private async void OnSelectWeekClicked(object sender, EventArgs e)
		{
			if (!(((BindableObject)sender).BindingContext is IHomeViewModel.IMeetingsSectionViewModel meetings))
				return;

			var selector = await meetings.SelectWeek.Execute();
			var labels = selector.WeekOptions.Select(option => option.Label).ToList();
			var picked = await ServiceLocator.Current.GetInstance<IPopupService>().DisplaySelectActionMenu(selector.Title, labels, (View)sender);
			if (picked != null)
				await selector.WeekOptions[labels.IndexOf(picked)].Select.Execute();
		}

		/// <summary>
		/// A section's language button shows the language selector of that section.
		/// </summary>
		private async void OnSelectLanguageClicked(object sender, EventArgs e)
		{
			if (!(((BindableObject)sender).BindingContext is IContentLanguageViewModel language))
				return;

			var selector = await language.SelectLanguage.Execute();
			await selector.ShowAsDialog();
		}
    }
}
