/*
 * Holds a fixed title and a fixed list of menu options. The two Create overloads differ only in
 * whether a title is given. The option commands stay on the options themselves, and the menu adds
 * only Dismiss.
 */
using System.Collections.Generic;
using System.Reactive;
using ReactiveUI;

namespace Bradano.RenreRix.App.Interaction
{
    public sealed class SimpleOptionMenuViewModel : ISimpleOptionMenuViewModel
    {
        private SimpleOptionMenuViewModel(string title, IReadOnlyList<IMenuOptionViewModel> options)
        {
            Title = title;
            Options = options;
        }

        /// <summary>
        /// Title stays null here, so a view showing this menu must handle a missing title.
        /// </summary>
        public static ISimpleOptionMenuViewModel Create(params IMenuOptionViewModel[] options) =>
            new SimpleOptionMenuViewModel(null, options);

        public static ISimpleOptionMenuViewModel Create(string title, params IMenuOptionViewModel[] options) =>
            new SimpleOptionMenuViewModel(title, options);

        public string Title { get; }

        public IReadOnlyList<IMenuOptionViewModel> Options { get; }

        /// <summary>
        /// Only signals that the menu closed without a choice.
        /// </summary>
        public ReactiveCommand<Unit, Unit> Dismiss { get; } = ReactiveCommand.Create(() => { });
    }
}
