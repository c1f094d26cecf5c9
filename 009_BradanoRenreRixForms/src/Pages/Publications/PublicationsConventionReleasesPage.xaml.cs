/*
 * Xamarin.Forms page for a convention day's releases, bound to the given view model. Its toolbar
 * button opens a language-selection menu as a dialog, and Dispose releases the disposables passed
 * to Load.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using ReactiveUI;
using Bradano.RenreRix.App;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.App.ViewModels.Publications;
using Bradano.RenreRix.Forms.Extensions;
using Bradano.RenreRix.Forms.Interactions;
using Bradano.RenreRix.Forms.Markup;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Bradano.RenreRix.Forms.Pages.Publications
{
    public partial class PublicationsConventionReleasesPage : ContentPage, IDisposable
    {
        /// <summary>
        /// Passed to Load, so whatever Load adds here is released together when the page is
        /// disposed.
        /// </summary>
        private readonly CompositeDisposable _disposable =
            new CompositeDisposable();

        public PublicationsConventionReleasesPage(
            IConventionDayReleasesViewModel viewModel)
        {
            InitializeComponent();

            ToolbarItems.Add(new ToolbarItem(
                AppResources.action_languages,
                "appbar_language.png".ToPlatformPath(),
                () =>
                {
                    // FirstAsync takes only the current CanExecute value; if it is false nothing
                    // runs, otherwise the command executes and the menu it returns is shown as a
                    // dialog.
                    viewModel.ContentLanguage.SelectLanguage.CanExecute
                        .FirstAsync()
                        .Where(canExecute => canExecute)
                        .SelectMany(_ =>
                            viewModel.ContentLanguage.SelectLanguage.Execute())
                        .SelectMany(menu => menu.ShowAsDialog())
                        .Subscribe();
                }));

            this.Load(viewModel, _disposable);
            BindingContext = viewModel;
        }

        public void Dispose()
        {
            // Disposing a CompositeDisposable disposes every item it holds, and anything added
            // afterwards is disposed immediately.
            _disposable?.Dispose();
        }
    }
}
