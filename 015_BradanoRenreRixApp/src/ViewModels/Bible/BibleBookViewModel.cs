/*
 * Wraps a BibleBook entity for display. Chapter count, group and content availability are captured
 * once in the constructor, while the number, division and name properties read through to the
 * wrapped entity on each access.
 */
using System;
using System.Linq;
using System.Reactive;
using ReactiveUI;
using Bradano.Meps.MepsUnit.Entity;

namespace Bradano.RenreRix.App.ViewModels.Bible
{
   public class BibleBookViewModel : IBibleBookViewModel
    {
        private readonly BibleBook _bibleBook;
        
        public BibleBookViewModel(BibleBook bibleBook, bool hasAvailableContent)
        {
            _bibleBook = bibleBook;
            // The command only emits Unit.Default, so any navigation is done by whoever subscribes
            // to its execution.
            NavigateToBookCommand = ReactiveCommand.Create(() => Unit.Default);

            // The chapter sequence is enumerated once here, so later reads of ChapterCount never
            // enumerate it again.
            ChapterCount = bibleBook.Chapters.Count();
            BookGroup = bibleBook.Group;
            HasAvailableContent = hasAvailableContent;
        }

        public ReactiveCommand<Unit, Unit> NavigateToBookCommand { get; }
        public BibleBookGroup BookGroup { get; }
        public int BookNumber => (int) _bibleBook.Info.BookNumber;
        public int ChapterCount { get; }
        public bool HasAvailableContent { get; }
        public BibleBookDivision BibleBookDivision => _bibleBook.Division;
        public string Title => _bibleBook.Names.StandardBookName;
        public string FullName => _bibleBook.Names.StandardBookName;
        public string ShortAbbreviation => _bibleBook.Names.OfficialBookAbbreviation;
        public string Abbreviation => _bibleBook.Names.StandardBookAbbreviation;
    }
}
