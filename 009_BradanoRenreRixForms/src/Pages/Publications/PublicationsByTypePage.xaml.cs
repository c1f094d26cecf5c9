/*
 * Sets up a page around a publications-by-type view model: it adds a language toolbar button,
 * calls Load with a shared disposable container, then sets the binding context. Dispose releases
 * that container.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using ReactiveUI;
using Bradano.RenreRix.Forms.Extensions;
using Bradano.RenreRix.Forms.Interactions;
using Bradano.RenreRix.Forms.Markup;
using Bradano.RenreRix.App.Strings;
using Xamarin.Forms;
using IPublicationsByTypeViewModel = Bradano.RenreRix.App.ViewModels.Publications.IPublicationsByTypeViewModel;

namespace Bradano.RenreRix.Forms.Pages.Publications
{
    public partial class PublicationsByTypePage : IDisposable
    {
        private readonly CompositeDisposable _disposable = new CompositeDisposable();

        public PublicationsByTypePage(IPublicationsByTypeViewModel viewModel)
        {
            InitializeComponent();

            // On each tap, this reads the command's current CanExecute value once. If it is false,
            // the Where drops it and nothing runs; otherwise Execute yields a menu, which is shown
            // as a dialog.
            ToolbarItems.Add(
                new ToolbarItem(
                    AppResources.action_languages,
                    "appbar_language.png".ToPlatformPath(),
                    () => viewModel.ContentLanguage.SelectLanguage
                        .CanExecute
                        .FirstAsync()
                        .Where(canExecute => canExecute)
                        .SelectMany(_ => viewModel.ContentLanguage.SelectLanguage.Execute())
                        .SelectMany(menu => LanguageSelection.ShowAsDialog(menu))
                        .Subscribe()));

            // Load receives the same container that Dispose releases.
            this.Load(viewModel, _disposable);

            BindingContext = viewModel;
        }

        public void Dispose() => _disposable?.Dispose();
    }
}
