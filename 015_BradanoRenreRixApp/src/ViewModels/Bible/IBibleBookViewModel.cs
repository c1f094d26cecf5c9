/*
 * Describes one Bible book entry: its group, division, full name, abbreviations, chapter count and
 * whether content is available, with a command that navigates to the book.
 */
using Bradano.Meps.MepsUnit.Entity;
using ReactiveUI;
using System.Reactive;

namespace Bradano.RenreRix.App.ViewModels.Bible
{
    public interface IBibleBookViewModel
    {
        ReactiveCommand<Unit, Unit> NavigateToBookCommand { get; }

        BibleBookGroup BookGroup { get; }
        BibleBookDivision BibleBookDivision { get; }
        string Title { get; }
        bool HasAvailableContent { get; }
        int BookNumber { get; }
        int ChapterCount { get; }
        string FullName { get; }
        string ShortAbbreviation { get; }
        string Abbreviation { get; }
    }
}
