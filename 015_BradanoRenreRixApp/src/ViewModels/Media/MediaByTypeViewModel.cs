/*
 * Shows the videos of one media category, grouped by its subcategories, and reloads them whenever
 * the content language changes. The constructor keeps the category's key. On each language change
 * it finds the root video-on-demand category for that language, takes the subcategory with the
 * same key, enables loading and starts the base class's TryLoadingAsync. LoadChildrenAsync then
 * turns each subcategory of the current category into a titled group of video cards.
 */
using System.Reactive.Linq;
using Bradano.RenreRix.App.Reactive;
using Bradano.RenreRix.App.ViewModels.Library;
using JetBrains.Annotations;
using ReactiveUI;
using Bradano.RenreRix.App.Media;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.Meps.Unit;
using Bradano.Meps.Mediator;
using Bradano.Meps.Mediator.Entity;
using Bradano.Meps.MepsUnit.Entity;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Bradano.RenreRix.App.Services.Library;

namespace Bradano.RenreRix.App.ViewModels.Media
{
  public class MediaByTypeViewModel : CollectionViewModelBase<ListGroup<IMediaCardViewModel>>, IMediaByTypeViewModel
  {
    private readonly IMediatorClient _mediatorClient;
    private readonly ILibraryItemViewModelGenerator _viewModelGenerator;
    /// <summary>
    /// Becomes null when the newly selected language has no root category or no subcategory with
    /// the original key; loading then yields no groups.
    /// </summary>
    [CanBeNull] private ICategory _mediaCategory;

    public MediaByTypeViewModel(ICategory mediaCategory, IContentLanguageViewModel contentLanguage,
      IMediatorClient mediatorClient, ILibraryItemViewModelGenerator viewModelGenerator, IMepsUnit mepsUnit)
    {
      _mediaCategory = mediaCategory;
      _mediatorClient = mediatorClient;
      _viewModelGenerator = viewModelGenerator;

      Title = _mediaCategory.Name;

      ContentLanguage = contentLanguage;

      // Only the key is captured, so the same category can be found again under another language;
      // Title keeps the initial category's name.
      string categoryKey = mediaCategory.Key;

      // ObservableForProperty by default skips the current value and emits only later changes.
      // Changes with no language view model, or with a language unknown to the unit, are filtered
      // out before the lookup, so they keep the previous category. The task from TryLoadingAsync
      // is started but not awaited here.
      contentLanguage.ObservableForProperty(lang => lang.SelectedLanguage)
        .Select(change => change.Value)
        .OfNonnullType<ILanguageViewModel>()
        .Select(language => mepsUnit.GetLanguage(language.LanguageId))
        .OfNonnullType<Language>()
        .Do(language =>
          _mediaCategory =
            mediatorClient.GetRootCategory(language.Symbol, CategoryType.VideoOnDemand)?.Subcategories.FirstOrDefault(
              subcategory => subcategory.Key == categoryKey))
        .Do(_ => CanLoad = true)
        .Select(_ => TryLoadingAsync())
        .DefaultIfEmpty()
        .Subscribe();
    }

    public string EmptyStateLabel { get; } = AppResources.message_no_videos;

    [NotNull]
    public string Title { get; }

    [NotNull]
    public IContentLanguageViewModel ContentLanguage { get; }

    /// <summary>
    /// The groups are lazy: GetMediaItems runs for a subcategory only when its group is enumerated,
    /// not inside this method. For example, a category with two subcategories gives two groups,
    /// each titled with its subcategory's name.
    /// </summary>
    protected override Task<IEnumerable<ListGroup<IMediaCardViewModel>>> LoadChildrenAsync()
    {
      IEnumerable<ListGroup<IMediaCardViewModel>>? groupedCards =
        _mediaCategory?.Subcategories.Select(
          category => new ListGroup<IMediaCardViewModel>(_mediatorClient
            .GetMediaItems(category)
            .Select(IMediaCardViewModel (video) => _viewModelGenerator.CreateMediatorVideoItem(video)))
          {
            Title = category.Name
          });

      // Reached when there is no current category; an empty sequence is returned instead of null.
      if (groupedCards is null)
      {
        IEnumerable<ListGroup<IMediaCardViewModel>>? e = Enumerable.Empty<ListGroup<IMediaCardViewModel>>();
        groupedCards = e;
      }

      return Task.FromResult(groupedCards);
    }
  }
}
