/*
 * Shows a media what's-new page in Xamarin.Forms: the constructor inflates the XAML, adds two
 * toolbar items whose actions await view model methods, passes the view model and a shared
 * CompositeDisposable to Load, and only then sets the binding context. Dispose releases whatever
 * was added to that collection.
 */
using Bradano.RenreRix.Forms.Extensions;
using Bradano.RenreRix.Forms.Markup;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.Forms.ViewModels;
using Bradano.RenreRix.Forms.ViewModels.Library;
using Bradano.RenreRix.Forms.ViewModels.Media;
using System;
using System.Reactive.Disposables;
using Xamarin.Forms.Xaml;

namespace Bradano.RenreRix.Forms.Pages.Media
{
	public partial class MediaWhatsNewPage :
		Xamarin.Forms.ContentPage,
		IDisposable
	{
		/// <summary>
		/// Lives as long as the page; once disposed, anything added to it later is disposed at
		/// once.
		/// </summary>
		private readonly CompositeDisposable _disposable = new CompositeDisposable();

		public MediaWhatsNewPage(IMediaWhatsNewViewModel viewModel)
		{
			this.InitializeComponent();
			this.SetToolbarItems(viewModel);
			this.Load(viewModel, _disposable);
			this.BindingContext = viewModel;
		}

		public void Dispose()
		{
			_disposable?.Dispose();
		}

		private void SetToolbarItems(IMediaWhatsNewViewModel viewModel)
		{
			this.ToolbarItems.Add(
				new Xamarin.Forms.ToolbarItem(
					AppResources.action_refresh,
					"appbar_refresh.png".ToPlatformPath(),
					async () => await viewModel.CheckCatalogUpdateAsync()));

			this.ToolbarItems.Add(
				new Xamarin.Forms.ToolbarItem(
					AppResources.action_languages,
					"appbar_language.png".ToPlatformPath(),
					async () => await viewModel.ShowLanguageSelectorAsync(this, 0)));
		}
	}
}
