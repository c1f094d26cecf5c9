/*
 * Two extension methods open language pickers as dialogs. Each first loads the language list and
 * returns to the main thread, then gets a dialog from the service locator. The publication variant
 * also wires each listed publication's share link, prompt and inform interactions while the dialog
 * is open, and collects those subscriptions in one disposable group. That group is released on
 * whichever comes first: a publication choice, which pushes its table-of-contents page and
 * dismisses the dialog, or a dismissal of the dialog.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using CommonServiceLocator;
using ReactiveUI;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Publications;
using Bradano.RenreRix.Forms.Pages.Publications;
using Bradano.RenreRix.Forms.Services.Dialog;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Interactions
{
    public static class LanguageSelection
    {
        public static async Task ShowAsDialog(
            this IPublicationLanguageViewModel languageViewModel, INavigation navigation, VisualElement container)
        {
            // Executing the command yields the selector view model that the dialog and the loop
            // below work on.
            var languageSelect = await languageViewModel.SelectLanguage.Execute();

            // Loading is awaited before the dialog is built and the handlers are wired, and
            // ObserveOn brings the continuation back to the UI thread.
            await languageSelect.Languages.TryLoadingAsync().ToObservable().ObserveOn(RxApp.MainThreadScheduler);

            var dialog = ServiceLocator.Current.GetInstance<IDialogPresenter>().CreatePublicationLanguageSelector(
                languageSelect);

            var promptHandlers = new CompositeDisposable();
            foreach (var pubItem in languageSelect.Languages.ChildViewModels.Select(item => item.Publication))
            {
                // Released with the prompt handlers when the dialog closes.
                pubItem.ShareLink.ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(shareViewModel => ShareHelper.Show(shareViewModel, container))
                    .DisposeWith(promptHandlers);

                pubItem.Prompt.RegisterHandler(
                    context =>
                    {
                        switch (context.Input)
                        {
                            case PromptDialog.PendingUpdate:
                                // The issue title is preferred, and the short title is used when
                                // it is null.
                                return PromptHandlers.HandlePendingUpdatePromptAsync(context,
                                    pubItem.IssueTitle ?? pubItem.ShortTitle);

                            case PromptDialog.PubliclyReserved:
                            case PromptDialog.AssociatedMedia:
                                return PromptHandlers.HandleGatekeeperPromptAsync(context);

                            // Any other prompt kind completes at once without handling.
                            default:
                                return Task.CompletedTask;
                        }
                    }).DisposeWith(promptHandlers);

                pubItem.Inform.RegisterHandler(
                    interaction => PromptHandlers.HandleInformAsync(interaction, null)).DisposeWith(
                    promptHandlers);
            }

            // Take(1) disposes the handlers only once, whether a publication is chosen or the
            // dialog is dismissed, even though choosing also triggers a dismissal.
            languageSelect.NavigateToPublication.Select(
                    tocViewModel => navigation.PushAsync(new PublicationTocPage(tocViewModel)))
                .Do(_ => dialog.Dismiss())
                .Select(_ => Unit.Default)
                .Merge(dialog.Dismissed)
                .Take(1)
                .Subscribe(_ => promptHandlers.Dispose());

            await dialog.Show();
        }

        public static IObservable<IDialogPresenter.IDialog> ShowAsDialog(
            this ILanguageSelectorViewModel languageSelectorViewModel)
        {
            // Loading starts as soon as this method is called, but the dialog is only created and
            // shown once the returned observable is subscribed. It emits the dialog after its Show
            // task completes.
            return languageSelectorViewModel.Languages.TryLoadingAsync()
                .ToObservable()
                .ObserveOn(RxApp.MainThreadScheduler)
                .Select(
                    _ =>
                        ServiceLocator.Current.GetInstance<IDialogPresenter>()
                            .CreateLanguageSelector(languageSelectorViewModel))
                .SelectMany(
                    dialog => dialog.Show()
                        .ToObservable()
                        .Select(_ => dialog));
        }
    }
}
