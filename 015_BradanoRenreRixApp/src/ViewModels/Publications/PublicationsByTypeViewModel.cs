/*
 * Builds the sorted, grouped list of publication cards for one publication type, and optionally
 * one year, in the selected content language. Catalog publications for that language are joined
 * with locally cached cards that the catalog lacks, then sorted and grouped by their last
 * attribute. The grouped result is a replayed connectable stream that stays idle until
 * LoadChildrenAsync connects it and awaits its first value. Each later emission, such as after a
 * language change or a finished publication installation, starts another load through
 * TryLoadingAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using DynamicData;
using Prism.Events;
using ReactiveUI;
using Bradano.RenreRix.App.Publications;
using Bradano.RenreRix.App.Services.Coaching;
using Bradano.RenreRix.App.Services.Library;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.App.ViewModels.Library;
using Bradano.RenreRix.Core.Primitives;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Catalog;
using Bradano.RenreRix.Services.Library;
using Bradano.Meps.RenreRix.Catalog;

namespace Bradano.RenreRix.App.ViewModels.Publications
{
  public class PublicationsByTypeViewModel : CollectionViewModelBase<ListGroup<IPublicationCardViewModel>>, IPublicationsByTypeViewModel
  {
    /// <summary>
    /// When publicationYear equals this value, both catalog items and cached cards skip the year
    /// check entirely.
    /// </summary>
    public const int NoPublicationYear = 0;

    public string EmptyStateLabel { get; } = AppResources.message_no_videos;

    public PublicationsByTypeViewModel(
      uint pubTypeId,
      int publicationYear,
      IContentLanguageViewModel contentLanguage,
      ICatalogClient catalogClient,
      IPublicationCollection publicationCollection,
      ILibraryInstallationService libraryInstallationService,
      IEventAggregator eventAggregator,
      ILibraryItemViewModelGenerator viewModelGenerator)
    {
      // Both dependencies are used only inside deferred lambdas, so a null is rejected here at
      // construction rather than at the first load.
      if (publicationCollection == null)
      {
        throw new ArgumentNullException("publicationCollection");
      }

      if (viewModelGenerator == null)
      {
        throw new ArgumentNullException("viewModelGenerator");
      }

      Title = PublicationStringMapping.PublicationTypeMap[(int) pubTypeId];
      ContentLanguage = contentLanguage;

      // The coaching tip event is published each time this view model is constructed, tagged with
      // the first-by-type navigation trigger.
      eventAggregator
        .GetEvent<CoachingTipTriggeredEvent<CoachingTipPresentationPayloadLottie>>()
        .Publish(new CoachingTip<CoachingTipPresentationPayloadLottie>(
          trigger: CoachingTipTrigger.AutoFirstByTypeNavigation,
          presentationPayload: new CoachingTipPresentationPayloadLottie(
            title: AppResources.navigation_publications,
            message: AppResources.message_coaching_publications_download,
            path: "coach_pub.json")));

      //
      // Return previously cached publication cards
      //
      var pubCards = Observable
        .FromAsync(() =>
        {
          // FromAsync defers this query, so every subscription to pubCards runs a fresh fetch; the
          // language id falls back to 0 when no language is selected.
          return publicationCollection
            .GetPublicationCardsAsync(
              contentLanguage.SelectedLanguage?.LanguageId ?? 0,
              PublicationType.FromValue((int) pubTypeId),
              publicationYear);
        });

      // Emits the cached cards once on subscription through Merge, then fetches them again after
      // each publication status update that is installed or sideloaded, so newly installed items
      // show up.
      var installed = libraryInstallationService
        .InstallationStatusUpdates
        .Where(update => update.Request.ItemType == InstallationItem.Publication)
        .Where(update => update.IsInstalledFromSideload() || update.Status == InstallationStatus.Installed)
        .SelectMany(update => pubCards)
        .Merge(pubCards);

      // Puts a cached card into the same tuple shape as catalog items, so both sources can be
      // concatenated and sorted together.
      Func<IPublicationCard, (IPublicationCardViewModel Publication, IEnumerable<string> Attributes, int
        IssueTagNumber)> toViewModel = card => (
        Publication: viewModelGenerator.CreateDownloadedPublicationCard(card),
        Attributes: card.Attributes,
        IssueTagNumber: card.PublicationKey.IssueTagNumber);

      IObservable<IEnumerable<(IPublicationCardViewModel Publication, IEnumerable<string> Attributes, int IssueTagNumber)>> GetCataloged(
        ICollection<ICatalogPublication> catalogItems)
      {
        // Only the first Attributes emission of each catalog item is used. ToList gathers every
        // item into one list, so this emits a single sequence after all catalog items are
        // processed.
        return catalogItems
          .ToObservable()
          .Where(catalogItem => publicationYear == NoPublicationYear ||
                                catalogItem.Year == publicationYear)
          .SelectMany(catalogItem => catalogItem
            .Attributes
            .Take(1)
            .Select(attributes =>
            {
              var viewModel = viewModelGenerator.CreatePublicationCard(catalogItem);

              return (
                Publication: viewModel,
                Attributes: attributes.Select(attribute => attribute.Name),
                IssueTagNumber: (int?) catalogItem.IssueTagNumber ?? 0);
            }))
          .ToList()
          .Take(1);
      }

      IObservable<IEnumerable<(IPublicationCardViewModel Publication, IEnumerable<string> Attributes, int IssueTagNumber)>> GetUncataloged(
        IReadOnlyDictionary<IPublicationKey, ICatalogPublication> catalogItems)
      {
        // Runs on every emission of installed and drops cards whose key is already in the catalog
        // dictionary, so no publication is listed twice.
        return installed
          .Select(cards =>
          {
            // filter out items added already from cataloged queries.
            return cards.Where(card => !catalogItems.ContainsKey(card.PublicationKey) &&
                                       (publicationYear == NoPublicationYear ||
                                        card.Year == publicationYear));
          })
          .Select(cards => cards.Select(toViewModel));
      }

      // Selected language id leads to the catalog language, then the publication type set, then
      // its publications, with empty fallbacks when a language or type set is missing.
      // ToDictionary keys items by publication key and throws on duplicate keys. Items are ordered
      // first by the attribute rank from the map, where a missing or unmapped last attribute gets
      // int.MinValue and sorts first. Ties are broken by issue tag number, then by title compared
      // ordinally without punctuation. Grouping uses the same lookup, so all unmapped items fall
      // into one group with a null title.
      _children = contentLanguage
        .WhenAnyValue(currentLanguage => currentLanguage.SelectedLanguage)
        .WhereNotNull()
        .Select(language => language.LanguageId)
        .SelectMany(languageId => catalogClient
          .CurrentCatalog
          .SelectMany(catalog => catalog.FindLanguage((uint) languageId)))
        .SelectMany(languageSet => languageSet?.FindPublicationTypeSet(pubTypeId) ?? Observable.Return(default(IPublicationTypeSet)))
        .SelectMany(typeSet => typeSet?.Publications ?? Observable.Return(Enumerable.Empty<ICatalogPublication>()))
        .Replay(1)
        .AutoConnect()
        .Select(catalogItems => catalogItems.ToDictionary(catalogItem => catalogItem.GetPublicationKey()))
        .SelectMany(catalogItems => GetCataloged(catalogItems.Values)
          .SelectMany(cataloged => GetUncataloged(catalogItems)
            .Select(uncataloged => cataloged.Concat(uncataloged))))
        .Select(items => items
          .OrderBy(item =>
            PublicationStringMapping.PublicationAttributeMap.TryGetValue(item.Attributes.LastOrDefault() ?? string.Empty, out var attribute)
              ? attribute.Item2
              : int.MinValue)
          .ThenBy(item => item.IssueTagNumber)
          .ThenBy(
            item => item.Publication.Publication.Title,
            Comparer<string>.Create((t1, t2) => string.CompareOrdinal(t1.StripPunctuation(), t2.StripPunctuation())))
          .GroupBy(item =>
            PublicationStringMapping.PublicationAttributeMap.TryGetValue(item.Attributes.LastOrDefault() ?? string.Empty, out var attribute)
              ? attribute
              : ((string) null, int.MinValue))
          .Select(group => new ListGroup<IPublicationCardViewModel>(group.Select(item => item.Publication))
          {
            Title = group.Key.Item1
          }))
        .Replay(1);

      // The first value is skipped because LoadChildrenAsync receives it directly. Each later
      // value sets CanLoad and reloads through TryLoadingAsync.
      _children
        .Skip(1)
        .Do(_ => CanLoad = true)
        .SelectMany(_ => this.TryLoadingAsync().ToObservable())
        .Subscribe()
        .DisposeWith(Disposables);
    }

    /// <summary>
    /// Stays idle until LoadChildrenAsync connects it, so the catalog and cache queries start only
    /// on the first load. Replay(1) lets each later FirstAsync get the newest groups.
    /// </summary>
    private readonly IConnectableObservable<IEnumerable<ListGroup<IPublicationCardViewModel>>> _children;

    public string Title { get; }

    public IContentLanguageViewModel ContentLanguage { get; }


    protected override async Task<IEnumerable<ListGroup<IPublicationCardViewModel>>> LoadChildrenAsync()
    {
      // Connect runs on every load. FirstAsync then returns the replayed latest value, or waits
      // for the first one if none has arrived yet.
      _children.Connect().DisposeWith(Disposables);
      return await _children.FirstAsync();
    }
  }
}
