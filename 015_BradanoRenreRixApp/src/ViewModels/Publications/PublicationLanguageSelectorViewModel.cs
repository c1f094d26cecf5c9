/*
 * Presents the languages a catalog publication exists in as a sorted, searchable list with the
 * current language preselected. The constructor wires a replaying connectable pipeline that turns
 * each emission of the other-language map into child rows. Nothing runs until LoadChildrenAsync
 * connects the pipeline and takes its first list. Later emissions re-enable loading and rerun the
 * load, which receives the replayed latest list.
 */
using Bradano.RenreRix.App.Publications;
using Bradano.RenreRix.App.Publications.Toc;
using Bradano.RenreRix.Core.Primitives;
using Bradano.RenreRix.Meps.JWPub;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.App.Services.Library;
using Bradano.Meps.RenreRix.Catalog;

namespace Bradano.RenreRix.App.ViewModels.Publications
{
    public sealed class PublicationLanguageSelectorViewModel
        : FilterableCollectionViewModel<IPublicationLanguageItemViewModel>
        , IPublicationLanguageSelectorViewModel
    {
        public IObservable<IPublicationTocViewModel> NavigateToPublication { get; }

        public string Title => AppResources.action_languages;
        
        public Bradano.RenreRix.App.IFilterableCollectionViewModel<IPublicationLanguageItemViewModel> Languages => this;
        
        /// <summary>
        /// Replay(1) keeps the latest sorted list, so a load can receive it without waiting for a
        /// new emission.
        /// </summary>
        private readonly IConnectableObservable<IEnumerable<IPublicationLanguageItemViewModel>> _children;

        private readonly Subject<IPublicationTocViewModel> _navigate = new Subject<IPublicationTocViewModel>();

        public PublicationLanguageSelectorViewModel(ICatalogPublication catalogPublication, ILibraryItemViewModelGenerator viewModelGenerator)
        {
            if (viewModelGenerator == null)
            {
                throw new ArgumentNullException(nameof(viewModelGenerator));
            }

            NavigateToPublication = _navigate.AsObservable();

            // For a null publication there is one empty list and then completion. The hint and
            // selection steps apply only to the non-null branch, and Skip(1) below never fires.
            _children = (catalogPublication is null ? Observable.Return(Enumerable.Empty<IPublicationLanguageItemViewModel>()) : (catalogPublication as ICatalogPublication).OtherLanguages
                    .Select(pubs =>
                    {
                        // The current publication is appended so it appears in its own list.
                        // ToDictionary throws if two entries share a language id.
                        var allPubs = Enumerable
                            .Concat(pubs.Values, new[] { catalogPublication });

                        // The rows are keyed by language id so the current publication's row can
                        // be picked as SelectedChild. The hint's {count} is the dictionary size:
                        // three other languages give 4.
                        var viewModels = allPubs
                            .ToDictionary(
                                item => item.MepsLanguageId,
                                item => viewModelGenerator.CreatePublicationLanguage(item)
                            );

                        // The rows are then ordered by language name, compared ordinally with
                        // punctuation stripped.
                        return viewModels;
                    })
                    .Do(viewModels => { SearchHintText = AppResources.search_prompt_languages.Replace("{count}", viewModels.Count.ToString()); })
                    .Do(viewModels => { SelectedChild = viewModels[catalogPublication.MepsLanguageId]; })
                    .Select(
                        viewModels => viewModels.Values.OrderBy(
                            item => item.LanguageName,
                            Comparer<string>.Create((t1, t2) => string.CompareOrdinal(t1.StripPunctuation(), t2.StripPunctuation()))
                        ).ToList()
                    ))
                .Replay(1);
            
            // LoadChildrenAsync consumes the first list; each later list sets CanLoad and starts
            // another load.
            _children
                .Skip(1)
                .Do(_ => CanLoad = true)
                .SelectMany(_ => TryLoadingAsync().ToObservable())
                .Subscribe()
                .DisposeWith(Disposables);
        }

        protected override void OnDisposing()
        {
            foreach (var childViewModel in ChildViewModels)
            {
                childViewModel.Dispose();
            }
        }

        protected override async Task<IEnumerable<IPublicationLanguageItemViewModel>> LoadChildrenAsync()
        {
            // Connecting here defers subscribing to the catalog until the first load.
            _children.Connect().DisposeWith(Disposables);

            var childViewModels = await _children.FirstAsync();

            return childViewModels;
        }

        protected override async Task OnSelectedAsync(IPublicationLanguageItemViewModel selection)
        {
            await base.OnSelectedAsync(selection);
        }
    }
}
