/*
 * Describes a section of Bible book view models tagged with one division; BookSelected emits the
 * BibleBook when one is picked.
 */
using Bradano.Meps.MepsUnit.Entity;
using System;

namespace Bradano.RenreRix.App.ViewModels.Bible
{
    public interface IBibleSectionViewModel : ICollectionViewModel<IBibleBookViewModel>
    {
        IObservable<BibleBook> BookSelected { get; }
        string Title { get; }
        int BookCount { get; }
        BibleBookDivision BibleBookDivision { get; }
    }
}
