/*
 * Describes a dialog popup for a view to bind: a titled list of buttons, each with its own text
 * and command, and a Dismiss command.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using ReactiveUI;

namespace Bradano.RenreRix.Forms.Views.Popups
{
    /// <summary>
    /// A dialog popup's title and buttons; Dismiss closes it.
    /// </summary>
    public interface IDialogPopupViewModel
    {
        string Title { get; }
        ObservableCollection<IDialogButtonViewModel> Buttons { get; }
        ReactiveCommand<Unit, Unit> Dismiss { get; }
    }

    public interface IDialogButtonViewModel
    {
        string Text { get; }
        /// <summary>
        /// Set on the button to be shown as the default choice.
        /// </summary>
        bool DisplayAsDefault { get; }
        ReactiveCommand<Unit, Unit> Command { get; }
    }
}
