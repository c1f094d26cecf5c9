/*
 * Describes the root Bible view model as a collection of section view models, with title text and
 * observables for Bible changes, pending updates, onboarding, update progress and navigation to a
 * book's table of contents. The Prompt interaction lets the view answer a PromptDialog with a
 * PromptOption, and two commands open the language selector and a share link.
 */
using Bradano.RenreRix.App.Bible;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Library;
using ReactiveUI;
using System;
using System.Reactive;

namespace Bradano.RenreRix.App.ViewModels.Bible
{
    public interface IBibleViewModel : ICollectionViewModel<IBibleSectionViewModel>
    {
        string Title { get; }
        string Subtitle { get; }
        IObservable<Unit> BibleChanged { get; }
        IObservable<bool> HasPendingUpdate { get; }
        IObservable<bool> OnboardingRequired { get; }
        IObservable<ProgressViewModel> BibleUpdateProgress { get; }
        IObservable<IBibleBookTocViewModel> NavigateToBook { get; }
        Interaction<PromptDialog, PromptOption> Prompt { get; }
        ReactiveCommand<Unit, IBibleLanguageSelectorViewModel> ShowLanguageSelectorCommand { get; }
        ReactiveCommand<Unit, IShareLinkViewModel> ShareLink { get; }
    }  
}
