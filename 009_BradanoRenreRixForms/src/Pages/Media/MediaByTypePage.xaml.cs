/*
 * Builds a page for a media-by-type view model. It adds a toolbar button that opens a language
 * selection dialog when the view model's select-language command can run, and it gathers the
 * page's subscriptions in one container that Dispose releases.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using ReactiveUI;
using Bradano.RenreRix.App.ViewModels.Media;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.Forms.Interactions;
using Bradano.RenreRix.Forms.Extensions;
using Bradano.RenreRix.Forms.Markup;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Bradano.RenreRix.Forms.Pages.Media
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MediaByTypePage: ContentPage, IDisposable
    {
        /// <summary>
        /// Passed to Load, so everything Load registers in it is released when Dispose runs.
        /// </summary>
        private readonly CompositeDisposable _disposable = new CompositeDisposable();

        public MediaByTypePage(IMediaByTypeViewModel viewModel)
        {
            this.InitializeComponent();

            ToolbarItems.Add(new ToolbarItem(
                name: AppResources.action_languages,
                icon: "appbar_language.png".ToPlatformPath(),
                activated: () =>
                {
                    // FirstAsync reads only the current CanExecute value, so each tap runs the
                    // command at most once. When the value is false, the chain completes without
                    // executing or showing anything.
                    viewModel.ContentLanguage.SelectLanguage.CanExecute
                            .FirstAsync()
                            .Where(canExecute => canExecute)
                        .SelectMany(_ => viewModel.ContentLanguage.SelectLanguage.Execute())
                        .SelectMany(menu => LanguageSelection.ShowAsDialog(menu))
                        .Subscribe();
                }));
            this.Load(viewModel, _disposable);

            BindingContext = viewModel;
        }

        public void Dispose()
        {
            _disposable?.Dispose();
        }
    }
}
