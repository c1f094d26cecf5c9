using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Bradano.RenreRix.App.Home;
using static Bradano.RenreRix.App.Home.IHomeViewModel;
using static Bradano.RenreRix.App.Home.IHomeViewModel.IMeetingsSectionViewModel;
using Bradano.RenreRix.App.Reactive;
using Bradano.RenreRix.App.Services.Library;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.App.ViewModels.Library;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Catalog;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.RenreRix.Catalog;
using Bradano.Meps.MepsUnit.Entity;

namespace Bradano.RenreRix.App.ViewModels.Home.Meetings
{
    /// <summary>
    /// View model for the meetings home section. This section allows
    /// user select a week to view and displays the meeting items
    /// associated with the meeting week.
    /// </summary>
    internal sealed class MeetingsSectionViewModel : ReactiveObject, IMeetingsSectionViewModel
    {
        /// <summary>
        /// Master constructor for the view model.
        /// </summary>
        /// <param name="startDate">A date that identifies the week that is currently at the top of the dashboard schedule.</param>
        /// <param name="contentLanguage">A structure that describes the user's language preferences for obtaining localized resources.</param>
        /// <param name="catalogClient">An object that obtains publication catalog metadata.</param>
        /// <param name="mepsUnit">An object that provides access to MEPS publication retrieval operations.</param>
        /// <param name="pubCollection">An object that provides access to publications that are stored locally on the user's device.</param>
        /// <param name="libraryItemGenerator">An object that generates library item view models from publication data.</param>
        public MeetingsSectionViewModel(DateTime startDate, IContentLanguageViewModel contentLanguage, ICatalogClient catalogClient, IMepsUnit mepsUnit, IPublicationCollection pubCollection, ILibraryItemViewModelGenerator libraryItemGenerator)
        {
            SectionTitle = AppResources.navigation_meetings;
            MeetingItems = new ObservableCollection<IMeetingsItemViewModel>();
            SelectLanguageLabel = AppResources.action_languages;
            SelectWeekLabel = AppResources.label_weeks;
            EmptyStateLabel = AppResources.message_no_meeting_content;
            
            Language = contentLanguage;
            // Dropping the time of day lets the range checks below compare whole dates.
            startDate = startDate.Date;

            // Replay(1) lets later subscribers, such as the item builder, read the last known
            // language at once.
            IObservable<Language> currentLanguage = contentLanguage.SelectedMepsLanguage(mepsUnit).OfNonnullType<Language>().Replay(1).AutoConnect();

            // the observables below will not attempt to refresh data via gatekeeper on the catalog.
            DocumentClassification[] meetingsDocClasses =
            {
                DocumentClassification.LifeAndMinistry,
                DocumentClassification.Bradano
            };

            // The rebuild follows the newest language, catalog and language set, and the Switch
            // calls drop results for an earlier one. Of the catalog date and the locally stored
            // date, the later one wins. When only one of them exists, that one is used. When
            // neither exists, the week list is empty.
            IObservable<IEnumerable<WeekRange>> weeks = currentLanguage.Select(language =>
                                                       catalogClient.CurrentCatalog
                                                       .Select(catalog => catalog.FindLanguage(language.Id))
                                                       .Switch()
                                                       .Select(languageSet => languageSet?.GetLastAvailableDate(new HashSet<uint>(meetingsDocClasses.Cast<uint>())) ?? Observable.Return<DateTimeOffset?>(null))
                                                       .Switch()
                                                       .SelectMany(latestCatalogedDate =>
                                                            pubCollection.GetLastAvailableDateForDatedText((int) language.Id, meetingsDocClasses)
                                                            .ToObservable()
                                                            .Select(latestLocalDate => latestCatalogedDate is null ? latestLocalDate : latestLocalDate is null ? latestCatalogedDate : latestCatalogedDate.Value.DateTime > latestLocalDate.Value.DateTime ? latestCatalogedDate : latestLocalDate)))
                                                       .Switch()
                                                       .Select(latestLocalDate => !(latestLocalDate is DateTimeOffset latestDate) ? Array.Empty<WeekRange>() : GetWeekRanges(latestDate))
                                                       .Replay(1)
                                                       .AutoConnect();

            // This yields null when no listed week contains the start date, for example when the
            // content ends before it; the item builder below treats that as "no week".
            IObservable<WeekRange> thisWeek = weeks.Select(collection => collection.FirstOrDefault(range => range.FirstDay <= startDate && range.LastDay >= startDate)).Replay(1).AutoConnect();

            // Each week list gets a new selector, made with the first current-week value only. A
            // week the user picked in an earlier selector does not carry over when the list
            // changes.
            IObservable<MeetingWeekSelectorViewModel> weekSelector = weeks.Select(available => thisWeek.Select(current => new MeetingWeekSelectorViewModel(available, current)).Take(1)).Switch().Replay(1).AutoConnect();

            // The items follow the start week and every pick from the newest selector.
            // DefaultIfEmpty only emits a null week if the whole stream completes without a value.
            // The language is read once for each week, so a later language change alone does not
            // rebuild items until a new week value arrives.
            thisWeek
                .Merge(weekSelector.Select(selector => selector.WeekSelected).Switch()).DefaultIfEmpty(default)
                .SelectMany(currentWeek => currentLanguage.Take(1).Select(language => (currentWeek, language.Id)))
                .Select(args =>
                {
                    // Both a null week and a week whose first day is unset lead to the empty
                    // state.
                    if (args.currentWeek?.FirstDay is null)
                    {
                        return Array.Empty<IMeetingsItemViewModel>();
                    }

                    DateTime weekStart = args.currentWeek.FirstDay;

                    return new IMeetingsItemViewModel[] {
                        libraryItemGenerator.CreateLifeAndMinistryMeeting(weekStart, args.Id),
                        libraryItemGenerator.CreateBradanoMeeting(weekStart, args.Id),
                    };
                })
                .Subscribe(items => MeetingItems = new ObservableCollection<IMeetingsItemViewModel>(items));

            // Each run hands out the selector that is current at that moment, and it waits until
            // the first selector exists.
            SelectWeek = ReactiveCommand.CreateFromObservable(() => weekSelector.Take(1).Cast<IMeetingWeekSelectorViewModel>());

            IEnumerable<WeekRange> GetWeekRanges(DateTimeOffset latestDate)
            {
                List<WeekRange> ranges = new List<WeekRange>();
                // Weeks start from the first Monday of the month before the start date's month.
                // Example: a start date of 2024-03-20 gives February, whose first day is Thursday
                // 2024-02-01, so the first week runs Monday 2024-02-05 to Sunday 2024-02-11. Days
                // before that first Monday in the earlier month are never listed.
                DateTimeOffset date = GetFirstMondayOfMonth(new DateTimeOffset(startDate.AddMonths(-1)), DayOfWeek.Monday);

                // The loop adds weeks while the latest content date falls on or after the week's
                // Monday, so the last week is the one holding the latest date. If the latest date
                // is before the first Monday, the list comes out empty and no meeting items are
                // shown.
                while (IsThisAfterThat(latestDate, date))
                {
                    DateTimeOffset nextWeekLastDay = GetDateWithDayOfWeek(date, DayOfWeek.Sunday);

                    ranges.Add(new WeekRange(date.DateTime, nextWeekLastDay.DateTime));

                    // Moving from a Sunday to the following Monday always adds one day, so each
                    // week follows the previous one with no gap or overlap.
                    date = GetDateWithDayOfWeek(nextWeekLastDay, DayOfWeek.Monday);
                }

                return ranges;
            }
        }

        /// <inheritdoc/>
        public string SectionTitle { get; }

        /// <inheritdoc/>
        [Reactive]
        public ObservableCollection<IMeetingsItemViewModel> MeetingItems { get; private set; }

        /// <inheritdoc/>
        public IContentLanguageViewModel Language { get; }

        /// <inheritdoc/>
        public ReactiveCommand<System.Reactive.Unit, IMeetingWeekSelectorViewModel> SelectWeek { get; }

        /// <inheritdoc/>
        public string SelectLanguageLabel { get; }

        /// <inheritdoc/>
        public string SelectWeekLabel { get; }

        /// <inheritdoc/>
        public string EmptyStateLabel { get; }

        /// <summary>
        /// Coerces the date value represented by <paramref name="date"/> parameter to a new
        /// date value whose <see cref="DayOfWeek"/> is equal to the given value of the
        /// <paramref name="dayOfWeek"/> parameter.
        /// </summary>
        /// <param name="date">A date value to be coerced.</param>
        /// <param name="dayOfWeek">A day-of-week value used as the target coercion.</param>
        /// <returns>A new date value whose <see cref="DayOfWeek"/> property reurns a value equal to the given value of the <paramref name="dayOfWeek"/> parameter.</returns>
        private static DateTimeOffset GetDateWithDayOfWeek(DateTimeOffset date, DayOfWeek dayOfWeek) => date.AddDays((dayOfWeek < date.DayOfWeek ? 7 : 0) + dayOfWeek - date.DayOfWeek);

        /// <summary>
        /// Obtains the first Monday on or after the first day of the month of the date
        /// represented by <paramref name="date"/> parameter.
        /// </summary>
        /// <param name="date">A date value used to obtain its year and month in the return value.</param>
        /// <param name="dayOfWeek">A day-of-week value; the result is always a Monday.</param>
        /// <returns>A new date value that is the first Monday of the year and month of the given <paramref name="date"/> parameter.</returns>
        private static DateTimeOffset GetFirstMondayOfMonth(DateTimeOffset date, DayOfWeek dayOfWeek) => GetDateWithDayOfWeek(new DateTime(date.Year, date.Month, 1), DayOfWeek.Monday);

        /// <summary>
        /// Identifies whether a given <see cref="DateTimeOffset"/> value represents a date that is
        /// the same as or after another given <see cref="DateTimeOffset"/> value.
        /// </summary>
        /// <param name="thisOne">A <see cref="DateTimeOffset"/> instance to be examined.</param>
        /// <param name="thatOne">Another <see cref="DateTimeOffset"/> instance.</param>
        /// <returns><see langword="true"/> if <paramref name="thisOne"/> falls on the same day as or a later day than <paramref name="thatOne"/>; otherwise <see langword="false"/>.</returns>
        private static bool IsThisAfterThat(DateTimeOffset thisOne, DateTimeOffset thatOne) => thisOne.Year > thatOne.Year || (thisOne.Year == thatOne.Year && thisOne.DayOfYear >= thatOne.DayOfYear);
    }

    /// <summary>
    /// View model that specifies a week to display meeting materials.
    /// </summary>
    internal sealed class MeetingWeekSelectorViewModel : ReactiveObject, IMeetingWeekSelectorViewModel
    {
        /// <inheritdoc/>
        public IObservable<WeekRange> WeekSelected { get; }

        /// <inheritdoc/>
        [Reactive]
        public IMeetingWeekOptionViewModel SelectedWeek { get; private set; }

        /// <inheritdoc/>
        public ObservableCollection<IMeetingWeekOptionViewModel> WeekOptions { get; }

        /// <inheritdoc/>
        public string Title { get; } = AppResources.label_select_a_week;

        public MeetingWeekSelectorViewModel(IEnumerable<WeekRange> weeks, WeekRange currentWeek)
        {
            Subject<WeekRange> weekSelected = new Subject<WeekRange>();

            WeekSelected = weekSelected.AsObservable();
            WeekOptions = new ObservableCollection<IMeetingWeekOptionViewModel>(weeks.Select(week =>
            {
                var viewModel = new WeekOptionViewModel(week);

                // WeekRange equality decides which option starts out selected. If nothing matches,
                // no option is selected.
                if (week == currentWeek)
                {
                    SelectedWeek = viewModel;
                }

                // The selector publishes the chosen week first and then updates SelectedWeek.
                viewModel.Select
                    .Do(_ => weekSelected.OnNext(week))
                    .Subscribe(_ => SelectedWeek = viewModel);

                return viewModel;
            }));
        }
    }

    /// <summary>
    /// View model that selects a <see cref="WeekRange"/> to view.
    /// </summary>
    internal sealed class WeekOptionViewModel : IMeetingWeekOptionViewModel
    {
        /// <inheritdoc/>
        public string Label { get; }

        /// <inheritdoc/>
        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> Select { get; } = ReactiveCommand.Create(() => { });

        public WeekOptionViewModel(WeekRange range)
        {
            // The genitive form suits the day-and-month text. The second month below uses the
            // plain month name instead.
            string currentMonthName = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.MonthGenitiveNames[range.FirstDay.Month - 1];

            Label = range.FirstDay.Month == range.LastDay.Month ?
                AppResources.label_date_range_one_month.Replace("{month}", currentMonthName).Replace("{day1}", range.FirstDay.Day.ToString()).Replace("{day2}", range.LastDay.Day.ToString()) :
                AppResources.label_date_range_two_months.Replace("{month1}", currentMonthName).Replace("{day1}", range.FirstDay.Day.ToString()).Replace("{month2}", System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(range.LastDay.Month)).Replace("{day2}", range.LastDay.Day.ToString());
        }
    }
}
