/*
 * Builds a video page around an IMediaVideoViewModel, adding a languages toolbar button and
 * handing the view model plus a shared CompositeDisposable to a Load extension; calling Dispose
 * releases everything collected there.
 */
using System;
using System.Reactive.Disposables;
using Bradano.RenreRix.Forms.Extensions;
using Bradano.RenreRix.Forms.Markup;
using Bradano.RenreRix.Forms.ViewModels.Media;
using Xamarin.Forms;

using AppResources = Bradano.RenreRix.App.Strings.AppResources;

namespace Bradano.RenreRix.Forms.Pages.Media
{
	public partial class MediaVideoPage : ContentPage, IDisposable
	{
		private readonly CompositeDisposable _disposable = new CompositeDisposable();

		public MediaVideoPage(IMediaVideoViewModel viewModel)
		{
			InitializeComponent();
			SetToolbarItems(viewModel);
			this.Load(viewModel, _disposable);

			BindingContext = viewModel;
		}

		public void Dispose()
		{
			// Disposing the CompositeDisposable disposes every item added to it, and anything
			// added later is disposed at once.
			_disposable?.Dispose();
		}

		private void SetToolbarItems(IMediaVideoViewModel viewModel)
		{
			// The button's handler passes this page and 0 to the view model's language selector.
			ToolbarItems.Add(
				 new ToolbarItem(AppResources.action_languages, "appbar_language.png".ToPlatformPath(), async () => await viewModel.ShowLanguageSelectorAsync(this, 0), ToolbarItemOrder.Default, 0));
		}
	}
}
