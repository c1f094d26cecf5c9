/*
 * Builds a menu of choices where running any item's Select command runs that item's callback and
 * then marks that item, and only that item, as Selected. The menu's constructor wires each item's
 * command to a handler that walks the whole options array. The items must therefore exist before
 * the menu is built, and they share that one array.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Linq;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace Bradano.RenreRix.App.Interaction
{
    /// <summary>
    /// A menu of choices where picking one makes it the selected one and runs its callback.
    /// </summary>
    public sealed class SelectedOptionMenuViewModel : ISelectedOptionMenuViewModel
    {
        public SelectedOptionMenuViewModel(string title, params SelectableMenuItemViewModel[] options)
        {
            Title = title;
            Options = options;

            foreach (var option in options)
            {
                // This fires once for each execution, after the callback has returned. For
                // example, picking b from [a, b, c] sets a and c to false and b to true.
                option.Select.Subscribe(_ =>
                {
                    foreach (var other in options)
                        other.Selected = ReferenceEquals(other, option);
                });
            }
        }

        public string Title { get; }

        public IReadOnlyList<ISelectableMenuItemViewModel> Options { get; }
    }

    public sealed class SelectableMenuItemViewModel : ReactiveObject, ISelectableMenuItemViewModel
    {
        /// <summary>
        /// This constructor is private, so items can be made only through WithCallback.
        /// </summary>
        private SelectableMenuItemViewModel(string text, Action callback)
        {
            Text = text;
            Select = ReactiveCommand.Create(callback);
        }

        public static SelectableMenuItemViewModel WithCallback(string text, Action callback) =>
            new SelectableMenuItemViewModel(text, callback);

        public string Text { get; }

        [Reactive]
        public bool Selected { get; set; }

        public ReactiveCommand<Unit, Unit> Select { get; }
    }
}
