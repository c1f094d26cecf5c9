/*
 * Opens a language picker as a dialog and changes the content language when the user picks one. A
 * LanguageSelectorViewModel is built for the filter and the current content language. A one-shot
 * subscription to its selection events is registered next, then the list is loaded. Only after
 * that is the dialog shown at the anchor toolbar item.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.RenreRix.Forms.Services.Dialog;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.Forms.Views;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;

namespace Bradano.RenreRix.Forms.ViewModels
{
    public static class LanguageSelectorPageExtensions
    {
        public static async Task ShowLanguageSelectorAsync(
            this ILanguageSelectorPage viewModel,
            LanguageSelectorFilter filter,
            IPageController anchor,
            int anchorToolbarItemIndex,
            Language contentLanguage,
            IDialogService dialogService,
            CompositeDisposable disposable)
        {
            var languageSelectorViewModel = new LanguageSelectorViewModel(filter, contentLanguage.Id);
            // Events raised before loading finishes are ignored, and Take(1) ends the subscription
            // after the first pick. The subscription is also tied to the caller's disposable.
            languageSelectorViewModel.SelectedViewModelChangeEvents
                .Where(ev => languageSelectorViewModel.HasLoaded)
                .Take(1)
                .Subscribe(async ev =>
                {
                    // Picking the Language instance already in use skips the change but still
                    // closes the dialog.
                    if (!ReferenceEquals(ev.SelectedViewModel.Language, contentLanguage))
                        await viewModel.SetContentLanguageAsync(ev.SelectedViewModel.Language);

                    await dialogService.DismissAsync();
                })
                .DisposeWith(disposable);

            var dialog = new Dialog(new ContentPage
            {
                Title = AppResources.action_languages,
                Content = new LanguageSelectorView(languageSelectorViewModel)
            }, AppResources.action_cancel);

            ((Xamarin.Forms.Page)dialog.Content).On<iOS>().SetUseSafeArea(true);

            await languageSelectorViewModel.TryLoadingAsync();

            await dialogService.ShowAsync(dialog, anchor, anchorToolbarItemIndex);
        }
    }
}
