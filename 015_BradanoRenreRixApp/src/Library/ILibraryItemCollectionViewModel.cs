/*
 * Declares what the view binds to for an expanded home section: its labels, its content language,
 * its loading and availability flags, and two grouped collections that the view observes for
 * changes. The model raises property change notices and is disposable.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Bradano.RenreRix.App.Media;
using Bradano.RenreRix.App.Publications;

namespace Bradano.RenreRix.App.Library
{
    /// <summary>
    /// An expanded home section: its media and publications in titled groups.
    /// </summary>
    public interface ILibraryItemCollectionViewModel : INotifyPropertyChanged, IDisposable
    {
        string Title { get; }
        string EmptyStateLabel { get; }
        IContentLanguageViewModel Language { get; }
        bool Loading { get; }
        bool ContentAvailable { get; }
        ObservableCollection<IListGroup<IMediaCardViewModel>> Media { get; }
        ObservableCollection<IListGroup<IPublicationCardViewModel>> Publications { get; }
    }
}
