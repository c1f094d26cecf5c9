/*
 * Presents one Bible book for display: the constructor computes the chapter count and group color
 * once, while number, division and names are read from the wrapped book on each access. Executing
 * NavigateToBookCommand only emits Unit, and a section view model listens to it to learn which
 * book was chosen.
 */
using System;
using System.Linq;
using System.Reactive;
using ReactiveUI;
using Bradano.RenreRix.Forms.Resources;
using Bradano.Meps.MepsUnit.Entity;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.ViewModels.Bible
{
    public class BibleBookViewModel : IBibleBookViewModel
    {
        private readonly BibleBook _bibleBook;

        public BibleBookViewModel(
            BibleBook bibleBook,
            bool hasAvailableContent)
        {
            _bibleBook = bibleBook;

            NavigateToBookCommand = ReactiveCommand.Create(() => Unit.Default);
            ChapterCount = bibleBook.Chapters.Count();
            BookGroupColor = GetColorForBookGroup(bibleBook);
            HasAvailableContent = hasAvailableContent;
        }

        public ReactiveCommand<Unit, Unit> NavigateToBookCommand { get; }

        public int BookNumber => (int) _bibleBook.Info.BookNumber;

        public int ChapterCount { get; }

        public bool HasAvailableContent { get; }

        public BibleBookDivision BibleBookDivision => _bibleBook.Division;

        public string Title => _bibleBook.Names.StandardBookName;

        public string FullName => _bibleBook.Names.StandardBookName;

        public string ShortAbbreviation => _bibleBook.Names.OfficialBookAbbreviation;

        public string Abbreviation => _bibleBook.Names.StandardBookAbbreviation;

        public Color BookGroupColor { get; }

        /// <summary>
        /// Looks up a resource keyed by the group's enum name, and uses the primary color when that
        /// lookup gives Color.Default.
        /// </summary>
        private static Color GetColorForBookGroup(BibleBook book)
        {
            var color = ResourceService.Get<Color>(book.Group.ToString());
            if (color == Color.Default)
                color = ResourceService.Primary;

            return color;
        }
    }
}
