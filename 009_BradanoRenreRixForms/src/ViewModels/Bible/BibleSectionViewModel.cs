/*
 * Shows one section of a Bible as a collection of book view models and reports which book is
 * picked. The section's book numbers are resolved once and lazily to BibleBook entities in the
 * Bible's language. LoadChildrenAsync builds the children from that list, and BookSelected maps
 * each child's navigate command back to its entity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ReactiveUI;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Unit;
using Bradano.Meps.MepsUnit.Entity;

namespace Bradano.RenreRix.Forms.ViewModels.Bible
{
    public class BibleSectionViewModel : CollectionViewModelBase<IBibleBookViewModel>, IBibleSectionViewModel
    {
        private readonly IMepsUnit _mepsUnit;
        private readonly IBible _bible;
        private readonly BibleSectionInfo _bibleSection;
        /// <summary>
        /// Both Lazy fields defer their lookups until first use, and _books reads _languageId.
        /// Entries in _books may be null, so every reader skips them.
        /// </summary>
        private readonly Lazy<LanguageId> _languageId;
        private readonly Lazy<IList<BibleBook>> _books;

        public BibleSectionViewModel(
            IMepsUnit mepsUnit,
            IBible bible,
            BibleSectionInfo bibleSection)
        {
            _mepsUnit = mepsUnit;
            _bible = bible;
            _bibleSection = bibleSection;

            _languageId = new Lazy<LanguageId>(() => _mepsUnit.GetLanguage(_bible.PublicationKey.MepsLanguage).Id);
            _books = new Lazy<IList<BibleBook>>(() => _bibleSection.BibleBooks
                .Select(bookNumber => _mepsUnit.GetBibleBook(bookNumber, _bible.BibleInfoForCitations, _languageId.Value))
                .ToList());

            // Whenever ChildViewModels changes to a non-empty set, each child's command is merged
            // in. Each execution emits the entity whose book number equals that child's, so child
            // 40 yields book 40.
            BookSelected = this.WhenAnyValue(x => x.ChildViewModels)
                .Where(children => children.Any())
                .SelectMany(children => children.Select(
                    child => child.NavigateToBookCommand
                        .Select(_ => _books.Value
                            .First(book => book != null && (int) book.Info.BookNumber == child.BookNumber))))
                .Merge();
        }

        public IObservable<BibleBook> BookSelected { get; }

        public string Title => _bibleSection.Title;

        public int BookCount => _bibleSection.BibleBooks.Count;

        public BibleBookDivision BibleBookDivision
        {
            get
            {
                // Before the children are loaded, the division comes from resolving the section's
                // first book directly.
                var childViewModels = ChildViewModels;
                if (childViewModels != null && childViewModels.Any())
                {
                    return childViewModels.First().BibleBookDivision;
                }

                return _mepsUnit.GetBibleBook(
                    _bibleSection.FirstBook, _bible.BibleInfoForCitations, _languageId.Value).Division;
            }
        }

        protected override Task<IEnumerable<IBibleBookViewModel>> LoadChildrenAsync()
        {
            // A book has available content when its number appears in BooksWithVideos. The list is
            // converted to ints once and then checked for each book.
            var bookNumbers = _bible.BooksWithVideos.Select(x => (int) x).ToList();

            return Task.FromResult((IEnumerable<IBibleBookViewModel>)_books.Value
                .Where(book => book != null)
                .Select(book => new BibleBookViewModel(
                    book,
                    bookNumbers.Contains((int) book.Info.BookNumber)))
                .ToList());
        }
    }
}
