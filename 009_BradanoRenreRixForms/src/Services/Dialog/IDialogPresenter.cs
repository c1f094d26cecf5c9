using System;
using System.Reactive;
using System.Threading.Tasks;
using Bradano.RenreRix.App.Bible;
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Publications;

namespace Bradano.RenreRix.Forms.Services.Dialog
{
    /// <summary>
    /// Makes the language selector dialogs; a dialog shows when Show is called and tells when it
    /// has gone.
    /// </summary>
    public interface IDialogPresenter
    {
        IDialog CreateBibleLanguageSelector(IBibleLanguageSelectorViewModel viewModel);

        IDialog CreatePublicationLanguageSelector(IPublicationLanguageSelectorViewModel viewModel);

        IDialog CreateLanguageSelector(ILanguageSelectorViewModel viewModel);

        public interface IDialog
        {
            IObservable<Unit> Dismissed { get; }

            Task Show();

            void Dismiss();
        }
    }
}
