/*
 * Coaching tip display model with title, message, a bool-returning next-or-completed command and
 * an Acknowledged signal.
 */
using System;
using System.Reactive;
using ReactiveUI;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.ViewModels.Coaching
{
    public interface ICoachingTipViewModel
    {
        IObservable<Unit> Acknowledged { get; }
        ReactiveCommand<Unit, bool> NextOrCompletedCommand { get; }
        string Title { get; }
        string Message { get; }
    }
}
