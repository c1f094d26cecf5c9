/*
 * Fetches the online media list for one publication once and answers questions about its items
 * from that list. The constructor builds one shared observable. On first connection it runs the
 * query through a guard and keeps the result in a captured local. Later connections emit the kept
 * list without querying again. GetAllMedia and GetRemoteMedia put their guard and interactions in
 * fields that the next query reads and then clears, so they must be called before subscribing to
 * what they return. The shared source never completes on its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Services.Gatekeeper;
using Bradano.RenreRix.App.Services.PubMedia;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Services.Gatekeeper;
using Bradano.RenreRix.Services.Meps.JWMedia;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.PubMedia.Metadata;

namespace Bradano.RenreRix.App.ViewModels.Library
{
    /// <summary>
    ///     The default implementation of <see cref="IRemoteMediaOperations" /> for standard
    ///     publications with no associated online "mediator".
    /// </summary>
    public sealed class PublicationRemoteOperations : IRemoteMediaOperations
    {
        private readonly IPubMediaLibraryQueries _pubMedia;
        private readonly IMediaCollection _mediaCollection;
        
        /// <summary>
        /// Shared source. Each connection emits one list, which is empty when nothing was fetched,
        /// and never completes, which is why each public method applies Take(1).
        /// </summary>
        private readonly IObservable<IEnumerable<IMediaFile>> _remoteMedia;
        
        private IDialogInteractionViewModel? _currentInteractions;
        private IConditionalExecutor? _currentGuard;
        
        public PublicationRemoteOperations(
            IPublicationKey publicationKey,
            IDialogInteractionViewModel defaultInteractions,
            IConditionalExecutorProvider guards,
            IPubMediaLibraryQueries pubMedia,
            IMediaCollection mediaCollection)
        {
            _pubMedia = pubMedia;
            _mediaCollection = mediaCollection;
            
            // Cache captured by the closure. While it is null, the next connection queries again;
            // once a list is kept, it is reused for the lifetime of this object.
            IEnumerable<IMediaFile>? pubMediaResponse = default;
            
            _remoteMedia = Observable.Create<IEnumerable<IMediaFile>>(async observer =>
                {
                    if (pubMediaResponse == null)
                    {
                        // With no guard or interactions pending, the provider's passive
                        // offline-mode guard and the constructor's interactions are used, as
                        // happens for GetDuration and IsOutOfDate.
                        IConditionalExecutor guard = _currentGuard ?? guards.CreatePassiveOfflineModeGuard();
                        IDialogInteractionViewModel interactions = _currentInteractions ?? defaultInteractions;

                        var noInternet = false;
                        // During the query a handler on Inform notes whether a no-internet dialog
                        // was raised; it sets no output, and disposing the registration removes it
                        // afterwards.
                        using (interactions.Inform.RegisterHandler(context =>
                        {
                            if (context.Input == InformDialog.NoInternet)
                            {
                                noInternet = true;
                            }
                        }))
                        {
                            IEnumerable<IMediaFile>? response = await guard.GetResultOrDefaultAsync(() =>
                                _pubMedia.QueryPublicationMedia(publicationKey, interactions, guard));
                            // A result obtained after a no-internet notice is thrown away, leaving
                            // the cache null so a later subscription retries.
                            pubMediaResponse = noInternet
                                ? null
                                : response;
                        }

                        // Cleared so that a supplied guard and interactions serve one query only.
                        _currentGuard = null;
                        _currentInteractions = null;
                    }
                        
                    observer.OnNext(pubMediaResponse ?? Enumerable.Empty<IMediaFile>());
                    return Disposable.Empty;
                })
                .Publish()
                .RefCount();
        }

        public IObservable<IEnumerable<IMediaFile>> GetAllMedia(
            IDialogInteractionViewModel interactions,
            IConditionalExecutor guard)
        {
            _currentGuard = guard;
            _currentInteractions = interactions;
            
            return _remoteMedia.Take(1);
        }
        
        public IObservable<IEnumerable<IMediaFile>> GetRemoteMedia(
            Bradano.Meps.Jwpub.Entity.Multimedia multimedia,
            IDialogInteractionViewModel interactions,
            IConditionalExecutor guard)
        {
            _currentGuard = guard;
            _currentInteractions = interactions;
            
            // Keeps only files whose track or document ID matches the item; an empty list is
            // emitted when none do.
            return _remoteMedia
                .Select(metadata => metadata.Where(file => IsMatching(file, multimedia)))
                .Take(1);
        }

        /// <summary>
        /// Uses the duration of the first matching remote file. With no match or no duration it
        /// falls back to the local media card for the item's media key, converted to seconds, or
        /// null if no card exists.
        /// </summary>
        public IObservable<double?> GetDuration(Bradano.Meps.Jwpub.Entity.Multimedia multimedia)
        {
            return _remoteMedia
                .Select(metadata => metadata
                    .FirstOrDefault(file => IsMatching(file, multimedia))?
                    .Duration)
                .Take(1)
                .SelectMany(async duration =>
                {
                    if (duration != null)
                    {
                        return duration;
                    }

                    IMediaCard? mediaCard = await _mediaCollection.GetMediaCardAsync(
                        multimedia.GetMediaKeyBuilder());

                    return mediaCard?.Duration.TotalSeconds;
                });
        }
        
        /// <summary>
        /// Narrows the list to files sharing the card's track or document ID and lets the card
        /// judge itself against them.
        /// </summary>
        public IObservable<bool> IsOutOfDate(IMediaCard mediaCard)
        {
            return _remoteMedia
                .Select(remoteMedia => remoteMedia
                    .Where(mediaFile =>
                        mediaFile.Track == mediaCard.MediaKey.Track ||
                        mediaFile.MepsDocumentId == mediaCard.MediaKey.MepsDocumentId))
                .Select(remoteMedia => mediaCard.IsOutOfDate(remoteMedia))
                .Take(1);
        }

        /// <summary>
        /// Either key alone is enough: an item and a file both on Track 2 match even when their
        /// document IDs differ.
        /// </summary>
        private static bool IsMatching(IMediaFile mediaFile, Multimedia multimedia)
        {
            return (int?) multimedia.Track == mediaFile.Track ||
                   (int?) multimedia.MepsDocumentId == mediaFile.MepsDocumentId;
        }

        /// <summary>
        /// Dialog interactions that forward Inform and Prompt unchanged to another instance.
        /// </summary>
        private sealed class NoInternetInteraction : IDialogInteractionViewModel
        {
            private readonly IDialogInteractionViewModel _backingInteractions;

            public NoInternetInteraction(IDialogInteractionViewModel backingInteractions)
            {
                _backingInteractions = backingInteractions;
            }

            public ReactiveUI.Interaction<InformDialog, System.Reactive.Unit> Inform => _backingInteractions.Inform;
            public ReactiveUI.Interaction<PromptDialog, PromptOption> Prompt => _backingInteractions.Prompt;
        }
    }
}
