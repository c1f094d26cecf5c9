/*
 * Builds the table-of-contents view model for one book of a given Bible.
 */
using Bradano.Meps.MepsUnit.Entity;

namespace Bradano.RenreRix.App.ViewModels.Bible
{
    public interface IBibleNavigationViewModelGenerator
    {
        IBibleBookTocViewModel CreateBibleBook(Meps.JWPub.IBible bible, BibleBook book);
    }
}
