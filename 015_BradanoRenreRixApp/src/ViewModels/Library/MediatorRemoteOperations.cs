/*
 * Answers remote media questions for one fixed publication key. Queries go to the pub-media
 * service, and the dialog interactions and guard are passed through to it unchanged. Duration and
 * staleness checks look items up through the mediator's FindMediaItem.
 */
using Bradano.Meps.PubMedia.Metadata;
using Bradano.Meps.Jwpub.Entity;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.Services.Gatekeeper;
using Bradano.RenreRix.Services.Meps.JWMedia;
using Bradano.RenreRix.Services.Mediator;
using Bradano.RenreRix.App.Services.PubMedia;
using System;
using System.Collections.Generic;
using System.Reactive.Linq;

namespace Bradano.RenreRix.App.ViewModels.Library
{
    public sealed class MediatorRemoteOperations : IRemoteMediaOperations
    {
        private readonly IPublicationKey _publicationKey;
        private readonly IRenviniaMediator _mediator;
        private readonly IPubMediaLibraryQueries _pubMedia;

        public MediatorRemoteOperations
            (IPublicationKey publicationKey, IRenviniaMediator mediator, IPubMediaLibraryQueries pubMedia)
        {
            _publicationKey = publicationKey;
            _mediator = mediator;
            _pubMedia = pubMedia;
        }

        public IObservable<IEnumerable<IMediaFile>> GetAllMedia(IDialogInteractionViewModel interactions, IConditionalExecutor guard)
        {
            // FromAsync waits until subscription to call the query, and each subscription starts a
            // new query.
            return Observable.FromAsync(() => _pubMedia.QueryPublicationMedia(_publicationKey, interactions, guard));
        }

        public IObservable<double?> GetDuration(Multimedia multimedia)
        {
            return _mediator.FindMediaItem(multimedia)
                .Select(mediatorItem => (double?)mediatorItem?.Duration);
        }

        public IObservable<IEnumerable<IMediaFile>> GetRemoteMedia(Multimedia multimedia, IDialogInteractionViewModel interactions, IConditionalExecutor guard)
        {
            return Observable.FromAsync(() => _pubMedia.Query(multimedia, interactions, guard));
        }

        public IObservable<bool> IsOutOfDate(IMediaCard mediaCard)
        {
            return _mediator.FindMediaItem(mediaCard)
                .Where(mediatorItem => mediatorItem != null)
                .Select(mediatorItem => mediaCard.IsOutOfDate(mediatorItem))
                .DefaultIfEmpty(false);
        }
    }
}
