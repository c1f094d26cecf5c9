/*
 * Lifecycle contract: a flag for non-autonomous opening, observable onboarding, foreground and
 * background signals, and tasks that open personal or shared notes.
 */
using System;
using System.Reactive;
using System.Threading.Tasks;

namespace Bradano.RenreRix.Services.Core
{
    public partial interface IAppLifecycleService
    {
        bool WasOpenedNonAutonomously { get; }

        IObservable<Unit> OnboardingComplete { get; }
        IObservable<Unit> OnAppForegrounding { get; }
        IObservable<Unit> OnAppEnteredBackground { get; }
        Task OpenPersonalNotes();
        Task OpenSharedNote(string documentId);
    }
}
