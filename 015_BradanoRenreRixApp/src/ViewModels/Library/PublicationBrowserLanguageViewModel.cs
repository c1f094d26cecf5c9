/*
 * Tracks the display language of the publications browser. Unlike the home section version,
 * SelectLanguage returns a selector without loading its languages, and the language pipeline is
 * cold: it stays stored in a field and only runs when a factory subscribes. WithLanguage runs it
 * without persisting anything, while WithPreferredLanguage starts from a stored id and writes
 * later changes back to settings.
 */
using System;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using ReactiveUI;
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Reactive;
using Bradano.RenreRix.App.Services.Library;
using Bradano.RenreRix.App.Services.MepsUnit;
using Bradano.RenreRix.App.ViewModels;
using Bradano.RenreRix.Meps.Unit;
using MepsLanguage = Bradano.Meps.MepsUnit.Entity.Language;


namespace Bradano.RenreRix.App.ViewModels.Library {
	using Settings = Plugin.Settings.Abstractions.ISettings;

	internal sealed class PublicationBrowserLanguageViewModel : ReactiveObject,
		IContentLanguageViewModel {

		public ILanguageViewModel? SelectedLanguage {
			get => _SelectedLanguage;
			private set => this.RaiseAndSetIfChanged( ref _SelectedLanguage, value );
		}
		ILanguageViewModel? _SelectedLanguage;

		public ReactiveCommand<Unit, ILanguageSelectorViewModel> SelectLanguage { get; }

		/// <summary>
		/// Cold sequence; until it is subscribed, SelectedLanguage stays null and picks in a
		/// selector are ignored.
		/// </summary>
		private readonly IObservable<int> _languageChanged;

		private PublicationBrowserLanguageViewModel(
			int initialLanguage,
			ILanguageSelectorGenerator selectorGenerator,
			IMepsUnit mepsUnit )
		{
			// Returns the selector without loading its languages; the HasLoaded check below
			// ignores selection events that arrive before loading finishes.
			SelectLanguage = ReactiveCommand.Create( () =>
				selectorGenerator.CreatePublicationsBrowserLanguageSelector( SelectedLanguage?.LanguageId ?? 0 ) );

			_languageChanged = SelectLanguage
				.SelectMany( languageSelector => languageSelector.Languages
					.SelectedViewModelChangeEvents
					.Where( ev => languageSelector.Languages.HasLoaded && ev.SelectedViewModel.LanguageId != SelectedLanguage?.LanguageId )
					.Take( 1 )
					.Select( ev => ev.SelectedViewModel.LanguageId ) )
				.StartWith( initialLanguage )
				.Select( language => mepsUnit.GetLanguage( language ) )
				.OfNonnullType()
				.Do( language => SelectedLanguage = new LanguageViewModel( language, mepsUnit.GetLocalizedUiLanguageName( language ) ) )
				.Select( language => (int)language.Id );
		}


		public static PublicationBrowserLanguageViewModel WithLanguage(
			int initialLanguage,
			ILanguageSelectorGenerator selectorGenerator,
			IMepsUnit mepsUnit )
		{
			var viewModel = new PublicationBrowserLanguageViewModel( initialLanguage, selectorGenerator, mepsUnit );
			// Subscribing with no handler only starts the pipeline, so SelectedLanguage is set and
			// later picks apply, but nothing is persisted.
			viewModel._languageChanged.Subscribe();
			return viewModel;
		}

		public static PublicationBrowserLanguageViewModel WithPreferredLanguage(
			IMepsUnit mepsUnit,
			Settings settings,
			ILanguageSelectorGenerator selectorGenerator )
		{
			const string key = "current_publications_tab_display_language";
			// 420 is used only when nothing is stored under the key.
			var initialLanguage = settings.GetValueOrDefault( key, 420 );

			// If the stored id cannot be resolved, the pipeline's first emission is the first
			// valid pick: stored 999 followed by a pick of 5 gives 999, 5 after the prepended
			// value, and 5 is written.
			var viewModel = new PublicationBrowserLanguageViewModel( initialLanguage, selectorGenerator, mepsUnit );
			// The first emission is the initial language itself, so it is filtered out rather than
			// written back; picking the stored language again later is written.
			viewModel._languageChanged
				.StartWith( initialLanguage )
				.DistinctUntilChanged()
				.Skip( 1 )
				.Subscribe( language => settings.AddOrUpdateValue( key, language ) );
			return viewModel;
		}

	}
}
