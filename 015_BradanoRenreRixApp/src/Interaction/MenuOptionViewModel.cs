/*
 * Every entry is built through a factory that wraps the given action in the ReactiveCommand
 * variant that fits its shape. Only WithDestructiveAsyncAction sets Destructive.
 */
using System;
using System.Reactive;
using System.Threading.Tasks;
using ReactiveUI;

namespace Bradano.RenreRix.App.Interaction
{
    /// <summary>
    /// One menu entry; selecting it runs its action.
    /// </summary>
    public sealed class MenuOptionViewModel : IMenuOptionViewModel
    {
        private MenuOptionViewModel(string text, bool destructive, ReactiveCommand<Unit, Unit> select)
        {
            Text = text;
            Destructive = destructive;
            Select = select;
        }

        /// <summary>
        /// The action runs synchronously each time Select executes.
        /// </summary>
        public static MenuOptionViewModel WithAction(string text, Action action) =>
            new MenuOptionViewModel(text, false, ReactiveCommand.Create(action));

        /// <summary>
        /// While the task runs, the command reports CanExecute false, so a second selection is
        /// refused until it finishes.
        /// </summary>
        public static MenuOptionViewModel WithAsyncAction(string text, Func<Task> action) =>
            new MenuOptionViewModel(text, false, ReactiveCommand.CreateFromTask(action));

        public static MenuOptionViewModel WithObservableAction(string text, Func<IObservable<Unit>> action) =>
            new MenuOptionViewModel(text, false, ReactiveCommand.CreateFromObservable(action));

        /// <summary>
        /// Same as WithAsyncAction, but marked destructive.
        /// </summary>
        public static MenuOptionViewModel WithDestructiveAsyncAction(string text, Func<Task> action) =>
            new MenuOptionViewModel(text, true, ReactiveCommand.CreateFromTask(action));

        public string Text { get; }

        public bool Destructive { get; }

        public ReactiveCommand<Unit, Unit> Select { get; }
    }
}
