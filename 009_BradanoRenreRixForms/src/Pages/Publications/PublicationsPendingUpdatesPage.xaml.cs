/*
 * Builds the pending-updates page from XAML, hands the view model and the page's shared disposable
 * collection to Load, then binds the view model as context.
 */
namespace Bradano.RenreRix.Forms.Pages.Publications
{
    using Extensions;
    using System;
    using System.Reactive.Disposables;
    using Bradano.RenreRix.App.ViewModels.Publications;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;

    public partial class PublicationsPendingUpdatesPage : ContentPage, IDisposable
    {
        /// <summary>
        /// Every item added here, including any from Load, is disposed together when the page is
        /// disposed.
        /// </summary>
        private readonly CompositeDisposable _disposable = new CompositeDisposable();

        #region Constructors

        public PublicationsPendingUpdatesPage(IPublicationsPendingUpdatesViewModel viewModel)
        {
            this.InitializeComponent();
            this.Load(viewModel, this._disposable);
            this.BindingContext = viewModel;
        }

        #endregion

        #region IDisposable

        public void Dispose()
        {
            // Once disposed, a CompositeDisposable disposes anything added later straight away.
            this._disposable?.Dispose();
        }

        #endregion
    }
}
