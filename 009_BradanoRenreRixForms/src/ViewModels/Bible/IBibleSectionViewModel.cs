/*
 * Bible book division loaded asynchronously as a collection of book view models, emitting picks
 * through BookSelected and exposing title and book count.
 */
using System;
using System.Reactive;
using ReactiveUI;
using Bradano.RenreRix.Core.Utilities;
using Bradano.Meps.MepsUnit.Entity;

namespace Bradano.RenreRix.Forms.ViewModels.Bible
{
    public interface IBibleSectionViewModel : ICollectionViewModel<IBibleBookViewModel>, IAsyncViewModel
    {
        IObservable<BibleBook> BookSelected { get; }
        string Title { get; }
        int BookCount { get; }
        BibleBookDivision BibleBookDivision { get; }
    }
}
