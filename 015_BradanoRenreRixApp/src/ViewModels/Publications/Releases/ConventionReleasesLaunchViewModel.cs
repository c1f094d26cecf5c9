/*
 * Builds one launch tile per convention day and turns a tile selection into navigation to that
 * day's releases in the current content language. Before navigating, it may ask through
 * ConfirmConventionComplete whether the convention has been watched. Answering yes stores the next
 * prompt date in settings; answering no drops that navigation. LoadChildrenAsync returns all tiles
 * as a single list group, and a change of selected content language sets CanLoad and triggers a
 * load.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using ReactiveUI;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Plugin.Settings.Abstractions;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Reactive;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.App.ViewModels.Library;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Core.Settings;
using LanguageModel = Bradano.Meps.MepsUnit.Entity.Language;

namespace Bradano.RenreRix.App.ViewModels.Publications.Releases
{
    /// <inheritdoc cref="IConventionReleasesLaunchViewModel"/>
    public sealed class ConventionReleasesLaunchViewModel : CollectionViewModelBase<IListGroup<ILaunchItemViewModel>>, IConventionReleasesLaunchViewModel
    {
        /// <summary>
        /// Emits the releases view model built for a selected day; it is exposed read-only as
        /// NavigateToReleases.
        /// </summary>
        readonly Subject<IConventionDayReleasesViewModel> _navigateToReleases = new Subject<IConventionDayReleasesViewModel>();
        /// <summary>
        /// Built once in the constructor, in the order of conventionDays, and reused on every load.
        /// </summary>
        readonly List<ILaunchItemViewModel> _launchItems;

        /// <inheritdoc />
        public string Title { get; } = AppResources.label_convention_releases;

        /// <summary>
        /// Constructor.
        /// </summary>
        public ConventionReleasesLaunchViewModel(
            IEnumerable<int> conventionDays,
            IContentLanguageViewModel contentLanguage,
            ISettings settings,
            IPublicationNavigationViewModelGenerator launchItemGenerator,
            IMepsUnit mepsUnit)
        {
            var confirmConventionComplete = new Subject<IConfirmViewModel>();
            ConfirmConventionComplete = confirmConventionComplete.AsObservable();

            _launchItems =
                conventionDays
                    .Select(conventionDay =>
                    {
                        // Day 3, for example, gets its label by replacing "{number}" in the
                        // resource string with "3".
                        var item =
                            launchItemGenerator.CreateLaunchItem(
                                AppResources.label_convention_day.Replace("{number}", conventionDay.ToString()),
                                "pub_type_convention_releases.png");

                        // Each selection runs the prompt check, keeps only confirmed selections,
                        // resolves the language and then navigates.
                        item
                            .SelectCommand
                            .SelectMany(_ =>
                            {
                                var now = DateTime.Now;

                                // When the setting is absent, the default DateTime.MinValue is
                                // used, so the first selection always prompts.
                                var promptAfterDate = settings.GetValueOrDefaultSafely("convention_releases_prompt_after_date", default(DateTime));

                                if (now > promptAfterDate)
                                {
                                    var confirmVm =
                                        new ConfirmViewModel(
                                            AppResources.label_convention_releases,
                                            AppResources.messages_convention_releases_prompt_watched,
                                            AppResources.action_yes,
                                            AppResources.action_no);

                                    // The confirmation is published before its commands are
                                    // subscribed to, so the view must keep the ConfirmViewModel it
                                    // receives in order to answer it.
                                    confirmConventionComplete.OnNext(confirmVm);

                                    // Whichever of Confirm or Cancel fires first decides the
                                    // result, and Take(1) ends the wait. Confirming sets the
                                    // threshold to January 1 of the following year, so later
                                    // selections that year skip the prompt.
                                    return
                                        confirmVm
                                            .ConfirmCommand
                                            .Do(__ =>
                                            {
                                                settings.AddOrUpdateValue(
                                                    "convention_releases_prompt_after_date",
                                                    new DateTime(DateTime.Now.Year + 1, 1, 1));
                                            })
                                            .Select(__ => true)
                                            .Merge(
                                                confirmVm
                                                    .CancelCommand
                                                    .Select(__ => false))
                                            .Take(1);
                                }
                                // Inside the prompt-free period, the selection proceeds straight
                                // to navigation.
                                return
                                    Observable.Return(true);
                            })
                            .Where(conventionAttendanceConfirmed => conventionAttendanceConfirmed)
                            .Select(_ =>
                            {
                                // With no content language or no selected language, the id is null
                                // and the selection is dropped by OfNonnullType below.
                                var langId = contentLanguage?.SelectedLanguage?.LanguageId;

                                return
                                    langId == null
                                        ? null
                                        : mepsUnit.GetLanguage(langId.Value);
                            })
                            .OfNonnullType<LanguageModel>()
                            .Subscribe(language =>
                            {
                                _navigateToReleases.OnNext(
                                    launchItemGenerator.CreateReleases(conventionDay, language));
                            });

                        return item;
                    })
                    .ToList();

            // Each change to SelectedLanguage sets CanLoad and calls TryLoadingAsync; the returned
            // task is only selected, not awaited.
            contentLanguage
                .ObservableForProperty(lang => lang.SelectedLanguage)
                .Do(_ => CanLoad = true)
                .Select(_ => TryLoadingAsync())
                .Subscribe();

            ContentLanguage = contentLanguage;
            NavigateToReleases = _navigateToReleases.AsObservable();
        }

        /// <inheritdoc />
        public IContentLanguageViewModel ContentLanguage { get; }

        /// <inheritdoc cref="IConventionReleasesLaunchViewModel" />
        public IObservable<IConventionDayReleasesViewModel> NavigateToReleases { get; }

        /// <summary>
        /// Emits a ConfirmViewModel each time a selection needs the watched-convention question
        /// answered.
        /// </summary>
        public IObservable<IConfirmViewModel> ConfirmConventionComplete { get; }

        /// <inheritdoc />
        protected override Task<IEnumerable<IListGroup<ILaunchItemViewModel>>> LoadChildrenAsync() =>
            Task.FromResult<IEnumerable<IListGroup<ILaunchItemViewModel>>>(
                new[]
                {
                    new ListGroup<ILaunchItemViewModel>(_launchItems)
                }
            );
    }
}
