/*
 * One Bible book entry: names and abbreviations, division and group colour, book number and
 * chapter count, whether content is available, and a command that navigates to the book.
 */
using ReactiveUI;
using System.Reactive;
using Bradano.Meps.MepsUnit.Entity;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.ViewModels.Bible
{
    public interface IBibleBookViewModel
    {
        ReactiveCommand<Unit, Unit> NavigateToBookCommand { get; }
        Color BookGroupColor { get; }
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
