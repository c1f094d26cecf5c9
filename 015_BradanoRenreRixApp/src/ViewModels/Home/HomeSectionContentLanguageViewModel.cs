/*
 * Keeps the content language of one home section and stores it under a settings key that is fixed
 * per section. The constructor reads the stored language id and builds a pipeline that is
 * subscribed immediately. Each run of SelectLanguage yields a language selector, and the first
 * pick in it that differs from the current language becomes SelectedLanguage and is written to
 * settings. The three factory methods differ only in the key they pass.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using ReactiveUI;
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Reactive;
using Bradano.RenreRix.App.Services.Library;
using Bradano.RenreRix.App.Services.MepsUnit;
using Bradano.RenreRix.App.ViewModels.Library;
using Bradano.RenreRix.Meps.Unit;
using MepsLanguage = Bradano.Meps.MepsUnit.Entity.Language;


namespace Bradano.RenreRix.App.ViewModels.Home {
	using Settings = Plugin.Settings.Abstractions.ISettings;

	internal sealed class HomeSectionContentLanguageViewModel :
		ReactiveObject,
		IContentLanguageViewModel {

		private HomeSectionContentLanguageViewModel(
			string settingKey,
			IMepsUnit mepsUnit,
			Settings settings,
			ILanguageSelectorGenerator selectorGenerator )
		{
			// 420 is used only when nothing is stored under the key yet.
			var initialLanguage = settings.GetValueOrDefault( settingKey, 420 );

			// The selector's language list is loaded before the selector is emitted, so the view
			// receives it already loaded; with no language selected yet the selector is opened
			// with id 0.
			SelectLanguage = ReactiveCommand.CreateFromObservable( () =>
			{
				var selector = selectorGenerator.CreatePublicationsBrowserLanguageSelector( SelectedLanguage?.LanguageId ?? 0 );
				return selector
					.Languages
					.TryLoadingAsync()
					.ToObservable()
					.Select( _ => selector );
			} );

			// Take(1) stops listening to a selector after one accepted pick, so choosing again
			// needs another command run. Ids that GetLanguage cannot resolve are dropped and leave
			// SelectedLanguage unchanged. Skip(1) drops the first resolved id, normally the stored
			// one, so startup writes nothing back; a stored 420 followed by a pick of 5 writes
			// only 5.
			SelectLanguage
				.SelectMany( languageSelector => languageSelector.Languages
					.SelectedViewModelChangeEvents
					.Where( ev => languageSelector.Languages.HasLoaded && ev.SelectedViewModel.LanguageId != SelectedLanguage?.LanguageId )
					.Take( 1 )
					.Select( ev => ev.SelectedViewModel.LanguageId ) )
				.StartWith( initialLanguage )
				.Select( language => mepsUnit.GetLanguage( language ) )
				.OfNonnullType()
				.Do( language => SelectedLanguage = new LanguageViewModel( language, mepsUnit.GetLocalizedUiLanguageName( language ) ) )
				.Select( language => (int)language.Id )
				.Skip(1)
				.Subscribe( language => settings.AddOrUpdateValue( settingKey, language ) );
		}

		public static HomeSectionContentLanguageViewModel CreateForMeetings(
			IMepsUnit mepsUnit,
			Settings settings,
			ILanguageSelectorGenerator selectorGenerator )
		{
			return new HomeSectionContentLanguageViewModel(
				settingKey: "current_meetings_language",
				mepsUnit: mepsUnit,
				settings: settings,
				selectorGenerator: selectorGenerator
			);
		}

		public static HomeSectionContentLanguageViewModel CreateForTeachingToolbox(
			IMepsUnit mepsUnit,
			Settings settings,
			ILanguageSelectorGenerator selectorGenerator )
		{
			return new HomeSectionContentLanguageViewModel(
				settingKey: "current_teaching_toolbox_language",
				mepsUnit: mepsUnit,
				settings: settings,
				selectorGenerator: selectorGenerator
			);
		}

		public static HomeSectionContentLanguageViewModel CreateForWhatsNew(
			IMepsUnit mepsUnit,
			Settings settings,
			ILanguageSelectorGenerator selectorGenerator )
		{
			return new HomeSectionContentLanguageViewModel(
				settingKey: "current_whats_new_language",
				mepsUnit: mepsUnit,
				settings: settings,
				selectorGenerator: selectorGenerator
			);
		}

		/// <summary>
		/// Raises change notification and is assigned only by the pipeline in the constructor.
		/// </summary>
		public ILanguageViewModel? SelectedLanguage {
			get => _SelectedLanguage;
			private set => this.RaiseAndSetIfChanged( ref _SelectedLanguage, value );
		}
		ILanguageViewModel? _SelectedLanguage;

		/// <summary>
		/// Assigned once in the constructor; the private setter raises change notification.
		/// </summary>
		public ReactiveCommand<Unit, ILanguageSelectorViewModel> SelectLanguage {
			get => _SelectLanguage;
			private set => this.RaiseAndSetIfChanged( ref _SelectLanguage, value );
		}
		ReactiveCommand<Unit, ILanguageSelectorViewModel> _SelectLanguage;

	}
}
