/*
 * A coaching tip with a title and message; NextOrCompletedCommand yields a bool per execution and
 * Acknowledged emits a Unit signal.
 */
using ReactiveUI;
using System;
using System.Reactive;

namespace Bradano.RenreRix.App.ViewModels.Coaching
{
    public interface ICoachingTipViewModel
    {
        IObservable<Unit> Acknowledged { get; }
        ReactiveCommand<Unit, bool> NextOrCompletedCommand { get; }
        string Title { get; }
        string Message { get; }
    }
}
