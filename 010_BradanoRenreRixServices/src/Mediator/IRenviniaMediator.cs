/*
 * Declares language and media lookups, mostly as observables. Four FindMediaItem overloads resolve
 * one item from a media card, a multimedia entity, a mediator location or finder link data. Video
 * categories and all local media are returned synchronously. Convention releases are requested per
 * day number, and GetConventionReleaseDays offers the available days as an observable.
 */
using System;
using System.Collections.Generic;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Unit;
using Bradano.Meps.FinderUriGenerator.Data;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.RenreRix.Userdata.Locations;
using Bradano.Meps.Mediator.Entity;
using Bradano.Meps.MepsUnit.Entity;

namespace Bradano.RenreRix.Services.Mediator
{
    public interface IRenviniaMediator
    {
        IObservable<ILanguage> ResolveLanguage(Language language);

        IObservable<bool> UpdateLanguage(Language language);

        IReadOnlyList<ICategory> GetVideoCategories(Language language);

        IObservable<IMediaItem> FindMediaItem(IMediaCard mediaCard);

        IObservable<IMediaItem> FindMediaItem(Multimedia multimedia);

        IObservable<IMediaItem> FindMediaItem(MediatorLocation location);

        IObservable<IMediaItem> FindMediaItem(FinderLinkData data);

        IEnumerable<IMediaItem> GetAllLocalMedia(Language language);
        
        IObservable<IEnumerable<IMediaItem>> GetConventionReleases(Language language, int day);

        IObservable<IEnumerable<int>> GetConventionReleaseDays(Language language);

        IObservable<IEnumerable<IMediaItem>> GetTeachingToolbox(Language language);

        IObservable<IEnumerable<IMediaItem>> GetNewMedia(Language language);
    }
}
