/*
 * Top-level Bible model: an async collection of section view models that also emits book page
 * models to navigate to. It exposes a command yielding a language selector model, a prompt
 * answered with a PromptOption, and observables for Bible changes, pending updates, onboarding
 * need and update progress.
 */
using System;
using ReactiveUI;
using System.Reactive;
using System.Reactive.Subjects;
using Bradano.RenreRix.Forms.ViewModels.Library;
using Bradano.RenreRix.Forms.ViewModels.Library.NextGen;
using Bradano.Meps.XPlat.Core.Gatekeeper;
using Bradano.RenreRix.Forms.Interactions;

namespace Bradano.RenreRix.Forms.ViewModels.Bible
{
    public interface IBibleViewModel : ICollectionViewModel<IBibleSectionViewModel>, IAsyncViewModel, INavigateTo<IBibleBookPageViewModel>
    {
        string Title { get; }
        string Subtitle { get; }
        ReactiveCommand<Unit, BibleLanguageSelectorViewModel> ShowLanguageSelectorCommand { get; }
        Interaction<PromptDialog, PromptOption> Prompt { get; }
        IObservable<Unit> BibleChanged { get; }
        IObservable<bool> HasPendingUpdate { get; }
        IObservable<bool> OnboardingRequired { get; }
        IObservable<ProgressViewModel> BibleUpdateProgress { get; }
    }
}
