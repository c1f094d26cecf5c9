using System.Collections.Generic;
using System.Reactive;
using ReactiveUI;

namespace Bradano.RenreRix.App.Interaction
{
    /// <summary>
    /// A menu of actions; the view runs the chosen option's Select, or Dismiss when none is chosen.
    /// </summary>
    public interface ISimpleOptionMenuViewModel
    {
        string Title { get; }
        IReadOnlyList<IMenuOptionViewModel> Options { get; }
        ReactiveCommand<Unit, Unit> Dismiss { get; }
    }

    public interface IMenuOptionViewModel
    {
        string Text { get; }
        /// <summary>
        /// Shown as a destructive choice, such as delete.
        /// </summary>
        bool Destructive { get; }
        ReactiveCommand<Unit, Unit> Select { get; }
    }

    /// <summary>
    /// A menu of choices of which one is the current one, such as a sort order.
    /// </summary>
    public interface ISelectedOptionMenuViewModel
    {
        string Title { get; }
        IReadOnlyList<ISelectableMenuItemViewModel> Options { get; }
    }

    public interface ISelectableMenuItemViewModel
    {
        string Text { get; }
        bool Selected { get; }
        ReactiveCommand<Unit, Unit> Select { get; }
    }
}
