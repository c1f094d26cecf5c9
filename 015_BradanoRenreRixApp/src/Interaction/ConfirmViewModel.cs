/*
 * Defines a confirmation dialog's contract and a plain implementation with fixed title, message
 * and button texts. The confirm and cancel commands only emit a unit, so a listener learns the
 * user's choice from which command fired.
 */
using System.IO;
using System.Reactive;
using System.Reactive.Linq;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace Bradano.RenreRix.App.Interaction {
    public interface IConfirmViewModel {
        ReactiveCommand<Unit, Unit> ConfirmCommand { get; }
        ReactiveCommand<Unit, Unit> CancelCommand { get; }
        string Title { get; }
        string Message { get; }
        string ConfirmText { get; }
        string CancelText { get; }
    }

    public sealed class ConfirmViewModel : ReactiveObject, IConfirmViewModel {
        public ConfirmViewModel(string title, string message, string confirmText, string cancelText) {
            Title = title;
            Message = message;
            CancelText = cancelText;
            ConfirmText = confirmText;
        }

        /// <summary>
        /// Each instance gets its own commands from these initializers, which run before the
        /// constructor body.
        /// </summary>
        public ReactiveCommand<Unit, Unit> ConfirmCommand { get; } = ReactiveCommand.Create(() => Unit.Default);

        public ReactiveCommand<Unit, Unit> CancelCommand { get; } = ReactiveCommand.Create(() => Unit.Default);

        public string Title { get; }

        public string Message { get; }

        public string ConfirmText { get; }

        public string CancelText { get; }
    }
}
