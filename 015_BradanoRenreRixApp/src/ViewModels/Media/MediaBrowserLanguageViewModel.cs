/*
 * Holds the language chosen for the media browser and lets the user change it through a language
 * selector. Running the command yields a selector, and the first new selection from it is resolved
 * through the mediator before it becomes SelectedLanguage. Nothing happens until _languageChanged
 * is subscribed, so instances are built only through the two factories. The preferred-language
 * factory also writes later choices to settings.
 */
using DynamicData;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Reactive;
using Bradano.Meps.MepsUnit.Entity;
using Plugin.Settings.Abstractions;
using Bradano.RenreRix.App.Services.Library;
using Bradano.RenreRix.App.Services.MepsUnit;
using Bradano.RenreRix.App.ViewModels.Library;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Mediator;
using Bradano.Meps.Mediator;

namespace Bradano.RenreRix.App.ViewModels.Media
{
    public sealed class MediaBrowserLanguageViewModel : ReactiveObject, IContentLanguageViewModel
    {
        private readonly IObservable<Language> _languageChanged;

        [Reactive] public ILanguageViewModel SelectedLanguage { get; private set; }

        public ReactiveCommand<Unit, ILanguageSelectorViewModel> SelectLanguage { get; }

        private MediaBrowserLanguageViewModel(Language initialLanguage, IRenviniaMediator mediator,
            ILanguageSelectorGenerator selectorGenerator, IMepsUnit mepsUnit)
        {
            // The command is enabled only once SelectedLanguage is set, which happens after the
            // initial language resolves. The selector it creates opens on the current language id.
            SelectLanguage = ReactiveCommand.Create(() =>
                selectorGenerator.CreateMediaBrowserLanguageSelector(
                    (SelectedLanguage ?? throw new InvalidOperationException("Language must be set.")).LanguageId),
                this.WhenAnyValue(vm => vm.SelectedLanguage)
                    .Select(language => language != null));

            // The stream emits the initial id first. After that, for each selector the command
            // produces, it emits the first selection made after that selector's list has loaded,
            // if it differs from the current language. Each id is looked up in _mepsUnit: unknown
            // ids give null and are filtered out, while known ones are emitted once per
            // ResolveLanguage emission. Each emitted language replaces SelectedLanguage, using its
            // localized name.
            _languageChanged = SelectLanguage
                .SelectMany(languageSelector =>
                    languageSelector.Languages.SelectedViewModelChangeEvents
                        .Where(ev => languageSelector.Languages.HasLoaded && ev.SelectedViewModel.LanguageId != SelectedLanguage?.LanguageId)
                        .Take(1)
                        .Select(ev => ev.SelectedViewModel.LanguageId))
                .StartWith(new[] { (int)initialLanguage.Id })
                .SelectMany(language => mepsUnit.GetLanguage(language) switch
                {
                    { } mepsLanguage => mediator.ResolveLanguage(mepsLanguage).Select(_ => mepsLanguage),
                    _ => Observable.Return<Language>(null)
                })
                .OfNonnullType<Language>()
                .Do(language => SelectedLanguage = new LanguageViewModel(language,
                    mepsUnit.GetLocalizedUiLanguageName(language)));
        }

        public static MediaBrowserLanguageViewModel WithLanguage(Language initialLanguage, IRenviniaMediator mediator,
            ILanguageSelectorGenerator selectorGenerator, IMepsUnit mepsUnit)
        {
            var mediaBrowserLanguageViewModel = new MediaBrowserLanguageViewModel(initialLanguage, mediator, selectorGenerator, mepsUnit);

            // Subscribing starts the pipeline, so the initial language is resolved and later
            // selections take effect. The subscription itself is not kept.
            mediaBrowserLanguageViewModel._languageChanged.Subscribe();

            return mediaBrowserLanguageViewModel;
        }

        public static MediaBrowserLanguageViewModel WithPreferredLanguage(IMepsUnit mepsUnit, ISettings settings,
            IRenviniaMediator mediator, ILanguageSelectorGenerator selectorGenerator)
        {
            // Reads the last stored id, falling back to a fixed default when none has been saved.
            var initialLanguage =
                mepsUnit.GetLanguage(settings.GetValueOrDefault("current_media_tab_display_language", 420));

            var mediaBrowserLanguageViewModel = new MediaBrowserLanguageViewModel(initialLanguage, mediator,
                selectorGenerator, mepsUnit);

            // Skip(1) drops the first emitted language, which is normally the initial one read
            // from settings, so only later choices are written back.
            mediaBrowserLanguageViewModel._languageChanged
                .Skip(1)
                .Subscribe(language =>
                    settings.AddOrUpdateValue("current_media_tab_display_language", (int)language.Id));

            return mediaBrowserLanguageViewModel;
        }
    }
}
