/*
 * Builds a library item collection view model from a title, a content language, a stream of
 * loading flags and two streams of grouped collections, one holding media cards and one holding
 * publication cards.
 */
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Media;
using Bradano.RenreRix.App.Publications;
using Bradano.RenreRix.App.ViewModels.Library;
using System;
using System.Collections.ObjectModel;

namespace Bradano.RenreRix.App.ViewModels.Library
{
    public interface ILibraryNavigationViewModelGenerator
    {
        ILibraryItemCollectionViewModel CreateCollectionViewModel(string title, IContentLanguageViewModel language, IObservable<bool> loading, IObservable<ObservableCollection<IListGroup<IMediaCardViewModel>>> media, IObservable<ObservableCollection<IListGroup<IPublicationCardViewModel>>> publications);
    }
}
