/*
 * Shows a what's-new page for publications, driven by an IPublicationsWhatsNewViewModel. The
 * constructor builds the XAML layout, adds refresh and language toolbar actions that await calls
 * on the view model, and passes the view model and the page's CompositeDisposable to Load. Only
 * then is the view model set as the binding context, and Dispose releases the composite.
 */
using System;
using System.Reactive.Disposables;
using Bradano.RenreRix.Forms.Extensions;
using Bradano.RenreRix.Forms.Markup;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.Forms.ViewModels;
using Bradano.RenreRix.Forms.ViewModels.Library;
using Bradano.RenreRix.Forms.ViewModels.Publications;
using Bradano.RenreRix.Forms.Views.Collection;
using Bradano.RenreRix.Forms.Views.Library;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Pages.Publications
{
    public partial class PublicationsWhatsNewPage : ContentPage, IDisposable
    {
        /// <summary>
        /// Shared with Load; disposing it disposes every item it holds.
        /// </summary>
        readonly CompositeDisposable _disposable = new CompositeDisposable();

        public PublicationsWhatsNewPage(IPublicationsWhatsNewViewModel viewModel)
        {
            this.InitializeComponent();
            this.SetToolbarItems(viewModel);

            this.Load(viewModel, _disposable);

            this.BindingContext = viewModel;
        }

        /// <summary>
        /// Once disposed, the composite also disposes anything added to it later.
        /// </summary>
        public void Dispose() => _disposable?.Dispose();

        private void SetToolbarItems(IPublicationsWhatsNewViewModel viewModel)
        {
            this.ToolbarItems.Add(new ToolbarItem(AppResources.action_refresh, ResourcePathExtension.ToPlatformPath("appbar_refresh.png"), async () => await viewModel.CheckCatalogUpdateAsync()));
            this.ToolbarItems.Add(new ToolbarItem(AppResources.action_languages, ResourcePathExtension.ToPlatformPath("appbar_language.png"), async () => await viewModel.ShowLanguageSelectorAsync(this, 0)));
        }
    }
}
