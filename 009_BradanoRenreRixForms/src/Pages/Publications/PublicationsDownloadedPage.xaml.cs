/*
 * Builds the downloaded-publications page, adding a sort toolbar button that runs the view model's
 * sort-menu command and shows the resulting menu as a popup owned by this page, then binds the
 * page to the view model.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.ViewModels.Publications;
using Bradano.RenreRix.Forms.Markup;
using Bradano.RenreRix.Forms.Services.Popup;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using CommonServiceLocator;
using Strings = Bradano.RenreRix.App.Strings.AppResources;

namespace Bradano.RenreRix.Forms.Pages.Publications
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PublicationsDownloadedPage : ContentPage, IDisposable
    {
        private readonly CompositeDisposable _disposable = new CompositeDisposable();

        public PublicationsDownloadedPage(IPublicationsDownloadedViewModel viewModel)
        {
            InitializeComponent();

            ToolbarItems.Add(
                new ToolbarItem(
                    Bradano.RenreRix.App.Strings.AppResources.action_sort_by,
                    "appbar_sort.png".ToPlatformPath(),
                    () =>
                    {
                        // Takes only the command's current CanExecute value; when false nothing
                        // runs, otherwise the command's result is cast to
                        // ISelectedOptionMenuViewModel, throwing if it is another type, and passed
                        // to the popup service resolved at click time.
                        viewModel.ShowSortMenuCommand.CanExecute
                            .FirstAsync()
                            .Where(canExecute => canExecute)
                            .SelectMany(_ => viewModel.ShowSortMenuCommand.Execute())
                            .Select(
                                menu => ServiceLocator.Current
                                    .GetInstance<IPopupService>()
                                    .Show((ISelectedOptionMenuViewModel)menu, this)).Subscribe();
                    }));

            BindingContext = viewModel;
        }

        /// <summary>
        /// Disposing the composite also disposes everything it holds.
        /// </summary>
        public void Dispose() => _disposable?.Dispose();
    }
}
