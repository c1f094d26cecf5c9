/*
 * Offers one launch item per available year for a single publication type, shown as a single
 * group. Selecting a year's item pushes a by-type view model onto NavigateToByType, built from
 * that type, the currently selected content language and that year. A change of the selected
 * language marks the collection loadable and starts a load.
 */
using Bradano.RenreRix.App.ViewModels.Library;

namespace Bradano.RenreRix.App.ViewModels.Publications;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using ReactiveUI;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Bradano.RenreRix.Meps.Unit;

public sealed class PeriodicalYearsLaunchViewModel : CollectionViewModelBase<ListGroup<ILaunchItemViewModel>>, IPeriodicalYearsLaunchViewModel
{
    private readonly IReadOnlyList<ILaunchItemViewModel> _launchItems;
    private readonly Subject<IPublicationsByTypeViewModel> _navigateToByType = new();

    public PeriodicalYearsLaunchViewModel(
        global::Bradano.Meps.RenreRix.Catalog.IPublicationTypeSet typeSet,
        string pubIcon,
        IEnumerable<int> availableYears,
        IContentLanguageViewModel contentLanguage,
        IPublicationNavigationViewModelGenerator launchItemGenerator)
    {
        // ToList builds the items and their command subscriptions once. A lazy query would build
        // fresh items, and subscribe to them again, each time it is enumerated.
        _launchItems = availableYears
            .Select(year =>
            {
                var i = launchItemGenerator.CreateLaunchItem(year.ToString(), pubIcon);
                i.SelectCommand.Subscribe(_ =>
                {
                    // The language is read when the command fires, not when the item is built, so
                    // ContentLanguage, which is assigned further down, is set by then.
                    _navigateToByType.OnNext(launchItemGenerator.CreateByType(
                        typeSet, ContentLanguage.SelectedLanguage.LanguageId, year));
                });
                return i;
            })
            .ToList();

        contentLanguage
            .ObservableForProperty(lang => lang.SelectedLanguage)
            .Do(_ => CanLoad = true)
            .Select(_ => TryLoadingAsync()).Subscribe();

        // Prefers the type name from the string map and falls back to the enum name for type ids
        // the map does not contain.
        Title = Strings.PublicationStringMapping.PublicationTypeMap.TryGetValue(
            (int)typeSet.Id, out var mapped)
            ? mapped : PublicationType.FromValue((int)typeSet.Id).Name;
        ContentLanguage = contentLanguage;
        NavigateToByType = _navigateToByType.AsObservable();
    }

    public string Title { get; }

    public IContentLanguageViewModel ContentLanguage { get; }

    public IObservable<IPublicationsByTypeViewModel> NavigateToByType { get; }

    protected override Task<IEnumerable<ListGroup<ILaunchItemViewModel>>> LoadChildrenAsync()
    {
        return Task.FromResult(new List<ListGroup<ILaunchItemViewModel>>
        {
            new(_launchItems),
        }.AsEnumerable());
    }
}
