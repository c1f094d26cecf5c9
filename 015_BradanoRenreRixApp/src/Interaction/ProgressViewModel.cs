/*
 * Exposes a titled progress value taken from an observable and capped at 1.0, along with a
 * Complete flag and a hide command with its label.
 */
#nullable enable

using System;
using System.Reactive;
using System.Reactive.Linq;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Bradano.RenreRix.App.Strings;

namespace Bradano.RenreRix.App.Interaction
{
    public interface IProgressViewModel
    {
        string Title { get; }
        double Progress { get; }
        bool Complete { get; }
        string HideText { get; }
        ReactiveCommand<Unit, Unit> HideCommand { get; }
    }

    public sealed class ProgressViewModel : ReactiveObject, IProgressViewModel
    {
        private readonly double _initialProgressWeight;

        /// <summary>
        /// Complete is set from outside. The Reactive attribute raises change notifications when it
        /// changes.
        /// </summary>
        [Reactive]
        public bool Complete { get; set; }

        public ProgressViewModel(string title, IObservable<double> progress)
        {
            Title = title;

            // Only the top is capped. A value of 1.3 becomes 1.0, while negative values pass
            // through unchanged. Progress reads 0.0 until the first value arrives.
            progress.Select(value => Math.Min(value, 1.0d))
                .ToPropertyEx(this, vm => vm.Progress);
        }

        public string Title { get; }

        [ObservableAsProperty]
        public double Progress { get; } = 0.0d;

        public string HideText { get; } = AppResources.action_hide;

        /// <summary>
        /// The command only returns Unit.Default. Any actual hiding must come from whoever
        /// subscribes to its results.
        /// </summary>
        public ReactiveCommand<Unit, Unit> HideCommand { get; } = ReactiveCommand.Create(() => Unit.Default);
    }
}
