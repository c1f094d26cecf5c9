/*
 * Holds a titled, language-tagged collection of grouped media and publication cards, and keeps
 * Loading and ContentAvailable in step with three incoming streams. Each media or publication
 * emission replaces the matching collection and then recomputes ContentAvailable from both
 * collections. Dispose ends all three subscriptions.
 */
using ReactiveUI.Fody.Helpers;
using Bradano.RenreRix.App.Library;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Disposables;
using Bradano.RenreRix.App.Media;
using Bradano.RenreRix.App.Publications;
using ReactiveUI;
using System.Reactive.Linq;

namespace Bradano.RenreRix.App.ViewModels.Library
{
    internal sealed class LibraryItemCollectionViewModel : ReactiveObject, ILibraryItemCollectionViewModel
    {
        /// <summary>
        /// Gathers the three stream subscriptions so one Dispose call releases them together.
        /// </summary>
        private readonly CompositeDisposable _disposables = new();

        [Reactive] public bool Loading { get; private set; }
        [Reactive] public bool ContentAvailable { get; private set; }
        [Reactive] public ObservableCollection<IListGroup<IMediaCardViewModel>> Media { get; set; }
        [Reactive] public ObservableCollection<IListGroup<IPublicationCardViewModel>> Publications { get; private set; }

        public LibraryItemCollectionViewModel
            (string title, IContentLanguageViewModel language, IObservable<bool> loading, IObservable<ObservableCollection<IListGroup<IMediaCardViewModel>>> media, IObservable<ObservableCollection<IListGroup<IPublicationCardViewModel>>> publications)
        {
            Title = title;
            Language = language;
            EmptyStateLabel = Strings.AppResources.message_no_items;

            // Both collections start empty so that each cross-check in the constructor can read
            // the other collection before that side's first emission.
            Media = new ObservableCollection<IListGroup<IMediaCardViewModel>>();
            Publications = new ObservableCollection<IListGroup<IPublicationCardViewModel>>();

            loading
                .Subscribe(e => Loading = e)
                .DisposeWith(_disposables);

            media
                .Do(h => Media = h)
                .Select(i => i.SelectMany(group => group).Any() || Publications.SelectMany(group => group).Any())
                .Subscribe(hasContent => ContentAvailable = hasContent)
                .DisposeWith(_disposables);

            publications
                .Do(m => Publications = m)
                .Select(o => o.SelectMany(group => group).Any() || Media.SelectMany(group => group).Any())
                .Subscribe(hasContent => ContentAvailable = hasContent)
                .DisposeWith(_disposables);
        }

        public string Title { get; }
        public string EmptyStateLabel { get; }
        public IContentLanguageViewModel Language { get; }

        public void Dispose()
        {
            _disposables.Dispose();
        }
    }
}
