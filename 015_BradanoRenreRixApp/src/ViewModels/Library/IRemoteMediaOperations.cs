/*
 * Remote media lookups exposed as observables instead of tasks: all media, or the media for one
 * Multimedia entity, each with dialog interactions and an IConditionalExecutor guard, plus a
 * duration reading and an out-of-date check for a local media card.
 */
using Bradano.RenreRix.App.Interaction;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.PubMedia.Metadata;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Services.Gatekeeper;
using System.Collections.Generic;
using System;

namespace Bradano.RenreRix.App.ViewModels.Library
{
    public interface IRemoteMediaOperations
    {
        IObservable<IEnumerable<IMediaFile>> GetAllMedia(IDialogInteractionViewModel interactions,
            IConditionalExecutor guard);

        /// <summary>
        /// The duration is nullable, so a missing value can be reported as null.
        /// </summary>
        IObservable<double?> GetDuration(Multimedia multimedia);
        IObservable<IEnumerable<IMediaFile>> GetRemoteMedia(Multimedia multimedia,
            IDialogInteractionViewModel interactions, IConditionalExecutor guard);
        IObservable<bool> IsOutOfDate(IMediaCard mediaCard);
    }
}
