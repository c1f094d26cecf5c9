/*
 * Builds ILibraryItemCollectionViewModel instances by passing its arguments unchanged to the
 * internal LibraryItemCollectionViewModel, so code outside the assembly can get one through this
 * public class and its interface.
 */
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Media;
using Bradano.RenreRix.App.Publications;
using System;
using System.Collections.ObjectModel;

namespace Bradano.RenreRix.App.ViewModels.Library
{
    public sealed class LibraryNavigationViewModelGenerator : ILibraryNavigationViewModelGenerator
    {
        public ILibraryItemCollectionViewModel CreateCollectionViewModel
                (string title, IContentLanguageViewModel language, IObservable<bool> loading, IObservable<ObservableCollection<IListGroup<IMediaCardViewModel>>> media, IObservable<ObservableCollection<IListGroup<IPublicationCardViewModel>>> publications)
        {
            return new LibraryItemCollectionViewModel(title, language, loading, media, publications);
        }
    }
}
