/*
 * Contract for favourites: observable lists of publications and of media, and an overloaded
 * SetFavorite that marks either kind and returns the resulting favourite.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Bradano.Meps.RenreRix.Userdata.Locations;

namespace Bradano.Meps.RenreRix.Userdata.Favorites
{
    public interface IFavoritesManager
    {
        IObservable<IReadOnlyList<IFavorite<PublicationLocation>>> FavoritePublications { get; }
        IObservable<IReadOnlyList<IFavorite<MediatorLocation>>> FavoriteMedia { get; }

        Task<IFavorite<PublicationLocation>> SetFavorite(PublicationLocation publication);
        Task<IFavorite<MediatorLocation>> SetFavorite(MediatorLocation media);
    }
}
