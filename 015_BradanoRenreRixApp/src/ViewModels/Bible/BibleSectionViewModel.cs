/*
 * Shows one section of a Bible as a collection of book view models and publishes the book the user
 * chooses to navigate to. Language and book lookups are held in Lazy fields. The unit is queried
 * only when the children load, when a book is selected, or when the division is read before any
 * children exist. LoadChildrenAsync builds the children from the resolved books. BookSelected
 * rewires itself to the children's navigate commands whenever ChildViewModels changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;

using ReactiveUI;

using Bradano.RenreRix.App.Services.Library;
using Bradano.RenreRix.App.ViewModels.Library;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Library;
using Bradano.RenreRix.Services.Meps.JWPub;
using Bradano.RenreRix.Services.Meps.JWMedia;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.Meps.Mediator;
using Xamarin.Essentials.Interfaces;
using Bradano.Meps.XPlat.IO;

namespace Bradano.RenreRix.App.ViewModels.Bible {
    using BibleBookDivision = Bradano.Meps.MepsUnit.Entity.BibleBookDivision;

    public class BibleSectionViewModel : CollectionViewModelBase<IBibleBookViewModel>, IBibleSectionViewModel {
        private readonly IMepsUnit _mepsUnit;
        private readonly IBible _bible;
        private readonly BibleSectionInfo _bibleSection;
        /// <summary>
        /// Both lazies are shared by the load, selection and division paths, so each lookup runs at
        /// most once per instance.
        /// </summary>
        private readonly Lazy<LanguageId> _languageId;
        private readonly Lazy<IList<BibleBook>> _books;

        public BibleSectionViewModel(
            IMepsUnit mepsUnit,
            IBible bible,
            BibleSectionInfo bibleSection
            )
        {
            _mepsUnit = mepsUnit;
            _bible = bible;
            _bibleSection = bibleSection;
            _languageId = new Lazy<LanguageId>(() => {
                // Resolves the section's language from the bible's publication key; the books lazy
                // and the division fallback both force this value.
                return _mepsUnit.GetLanguage(_bible.PublicationKey.MepsLanguage).Id;
            });
            // Holds one entry per book number in the section, in section order; an entry may be
            // null, and later readers filter it out.
            _books = new Lazy<IList<BibleBook>>(() => {
                return _bibleSection.BibleBooks.Select(bookNumber => {
                    return _mepsUnit.GetBibleBook(bookNumber, _bible.BibleInfoForCitations, _languageId.Value);
                })
                .ToList();
            });

            // For each non-empty set of children, every child's NavigateToBookCommand emission is
            // mapped to the matching BibleBook, and all of these streams are merged into one.
            BookSelected = this
                .WhenAnyValue(x => x.ChildViewModels)
                .Where(children => children.Any())
                .SelectMany(
                    children => {
                        return children
                            .Select(
                                child =>
                                    child
                                        .NavigateToBookCommand
                                        .Select(_ => _books.Value
                                            .First(book => book != null && (int)book.Info.BookNumber == child.BookNumber))
                            );
                    }
                )
                .Merge()
                ;
        }

        #region IBibleSectionViewModel
        public IObservable<BibleBook> BookSelected { get; }

        public string Title {
            get {
                return _bibleSection.Title;
            }
        }

        /// <summary>
        /// Counts the section's book numbers, not the resolved books, so null lookups are still
        /// included in the count.
        /// </summary>
        public int BookCount
        {
            get {
                return _bibleSection.BibleBooks.Count;
            }
        }

        public BibleBookDivision BibleBookDivision
        {
            get {
                // Takes the division from the first loaded child; before the children exist, it
                // looks up the section's FirstBook directly.
                var children = ChildViewModels;
                if (children != null && children.Any()) {
                    return children.First().BibleBookDivision;
                }

                return _mepsUnit.GetBibleBook(_bibleSection.FirstBook, _bible.BibleInfoForCitations, _languageId.Value).Division;
            }
        }
        #endregion

        protected override Task<IEnumerable<IBibleBookViewModel>> LoadChildrenAsync() {
            // Book numbers with videos are converted to ints for the membership test; for example,
            // if this list holds 19, book 19's view model gets true.
            var bookNumbers = _bible.BooksWithVideos.Select(x => (int)x).ToList();
            // The work is synchronous and is wrapped in a completed task; null books are dropped
            // here, so the children can number fewer than BookCount.
            return Task.FromResult((IEnumerable<IBibleBookViewModel>)_books.Value
                   .Where(book => book != null)
                   .Select(book => new BibleBookViewModel(book, bookNumbers.Contains((int)book.Info.BookNumber)))
                   .ToList())
            ;
        }
    }
}
