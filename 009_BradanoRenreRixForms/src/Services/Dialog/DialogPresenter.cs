/*
 * Builds dialogs that place a bold title above a language selector view inside a content popup.
 * Each PopupDialog owns its popup. Show pushes the popup on the main thread. Dismissed emits
 * whenever the popup disappears, whatever the cause. Dismiss removes the popup only while it is
 * still on the popup stack.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Services;
using Bradano.RenreRix.App.Bible;
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Publications;
using Bradano.RenreRix.Forms.Views;
using Bradano.RenreRix.Forms.Views.Popups;
using Bradano.RenreRix.Forms.Views.Publications;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Services.Dialog
{
    /// <summary>
    /// Shows the language selectors in a content popup: the selector's title over its language
    /// list. A tap outside the popup dismisses it.
    /// </summary>
    public sealed class DialogPresenter : IDialogPresenter
    {
        /// <summary>
        /// The Bible and publication factories share PublicationLanguageSelectorView and set its
        /// BindingContext to the languages; the general selector takes its languages through its
        /// constructor.
        /// </summary>
        public IDialogPresenter.IDialog CreateBibleLanguageSelector(IBibleLanguageSelectorViewModel viewModel) =>
            new PopupDialog(viewModel.Title, new PublicationLanguageSelectorView { BindingContext = viewModel.Languages });

        public IDialogPresenter.IDialog CreatePublicationLanguageSelector(IPublicationLanguageSelectorViewModel viewModel) =>
            new PopupDialog(viewModel.Title, new PublicationLanguageSelectorView { BindingContext = viewModel.Languages });

        public IDialogPresenter.IDialog CreateLanguageSelector(ILanguageSelectorViewModel viewModel) =>
            new PopupDialog(viewModel.Title, new LanguageSelectorView(viewModel.Languages));

        private sealed class PopupDialog : IDialogPresenter.IDialog
        {
            private readonly ContentPopup _popup = new ContentPopup();
            private readonly Subject<Unit> _dismissed = new Subject<Unit>();

            public PopupDialog(string title, View selector)
            {
                // The fixed height gives the selector a bounded size inside the stack.
                selector.HeightRequest = 480;
                _popup.PopupContent = new StackLayout
                {
                    Children = { new Label { Text = title, FontAttributes = FontAttributes.Bold }, selector }
                };
                // Disappearing fires for an outside tap and for Dismiss alike, so every close is
                // reported; the subject is never completed.
                _popup.Disappearing += (sender, e) => _dismissed.OnNext(Unit.Default);
            }

            public IObservable<Unit> Dismissed => _dismissed.AsObservable();

            /// <summary>
            /// The task ends once the push is done, not when the dialog closes.
            /// </summary>
            public Task Show() => Device.InvokeOnMainThreadAsync(() => PopupNavigation.Instance.PushAsync(_popup));

            public void Dismiss() => Device.BeginInvokeOnMainThread(() =>
            {
                // A popup already closed, for instance by an outside tap, is left alone; the
                // removal is not awaited, so Dismiss returns before the popup is gone.
                if (PopupNavigation.Instance.PopupStack.Contains(_popup))
                {
                    PopupNavigation.Instance.RemovePageAsync(_popup);
                }
            });
        }
    }
}
