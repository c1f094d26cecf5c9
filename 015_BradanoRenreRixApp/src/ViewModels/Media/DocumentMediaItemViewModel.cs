/*
 * Wraps a media item for display in a document's table of contents. It pairs the item with an
 * image and a feature title, and fills in a duration that arrives later from an observable.
 */
using Bradano.RenreRix.App.Media;
using System;
using System.Reactive.Linq;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Bradano.RenreRix.App.Reactive;
using IDocumentMediaItemViewModel = Bradano.RenreRix.App.Publications.Toc.IDocumentMediaItemViewModel;

namespace Bradano.RenreRix.App.ViewModels.Media
{
    public sealed class DocumentMediaItemViewModel : ReactiveObject, IDocumentMediaItemViewModel
    {
        private readonly Action _checkForUpdates;

        [Reactive] public double? Duration { get; private set; }

        public DocumentMediaItemViewModel(string image, string featureTitle, IObservable<double?> duration, IMediaItemViewModel mediaItem, Action checkForUpdates)
        {
            _checkForUpdates = checkForUpdates;
            Image = image;
            DocumentFeatureTitle = featureTitle;
            MediaItem = mediaItem;

            // Only the first duration value is used. An error yields null instead of failing, and
            // the assignment runs on the UI scheduler because Duration raises change
            // notifications.
            duration
                .Take(1)
                .Catch(Observable.Return((double?)null))
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(dur => Duration = dur);
        }

        public string Image { get; }
        public string DocumentFeatureTitle { get; }

        public IMediaItemViewModel MediaItem { get; }

        /// <summary>
        /// Delegates to the callback supplied at construction; this view model keeps no remote
        /// state of its own.
        /// </summary>
        public void ConnectRemoteState() => _checkForUpdates.Invoke();

        public void Dispose() => ((IDisposable)MediaItem).Dispose();
    }
}
