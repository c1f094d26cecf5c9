/*
 * A Xamarin.Forms page for the pending media updates view model; it passes the view model and its
 * disposable collection to Load, and releases that collection on Dispose.
 */
using System;
using System.Reactive.Disposables;
using Bradano.RenreRix.App.ViewModels.Media;
using Bradano.RenreRix.Forms.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;

namespace Bradano.RenreRix.Forms.Pages.Media
{
	public partial class MediaPendingUpdatesPage : ContentPage, IDisposable
	{
		/// <summary>
		/// Handed to Load, so anything Load adds here is released together when Dispose runs.
		/// </summary>
		private readonly CompositeDisposable _disposable = new CompositeDisposable();

		public MediaPendingUpdatesPage(IMediaPendingUpdatesViewModel viewModel)
		{
			this.InitializeComponent();
			this.Load(viewModel, _disposable);
			BindingContext = viewModel;
		}

		public void Dispose()
		{
			_disposable?.Dispose();
		}
	}
}
