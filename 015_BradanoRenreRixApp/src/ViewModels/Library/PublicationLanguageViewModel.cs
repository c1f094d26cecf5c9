/*
 * Exposes a SelectLanguage command that runs the supplied factory and emits the language selector
 * view model it yields.
 */
using ReactiveUI;
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Publications;
using System;
using System.Reactive;

namespace Bradano.RenreRix.App.ViewModels.Library
{
    public sealed class PublicationLanguageViewModel : IPublicationLanguageViewModel
    {
        public PublicationLanguageViewModel(Func<IObservable<IPublicationLanguageSelectorViewModel>> createLanguageSelector)
        {
            // CreateFromObservable calls the factory on each execution, so each run subscribes to
            // a fresh observable.
            SelectLanguage = ReactiveCommand.CreateFromObservable(createLanguageSelector);
        }

        public ReactiveCommand<Unit, IPublicationLanguageSelectorViewModel> SelectLanguage { get; }
    }
}
