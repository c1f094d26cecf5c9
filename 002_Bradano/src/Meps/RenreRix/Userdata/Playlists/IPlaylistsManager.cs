/*
 * Contract for the list of playlists: an observable sequence and asynchronous creation by name.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Bradano.Meps.RenreRix.Userdata.Playlists
{
    public interface IPlaylistsManager
    {
        IObservable<IEnumerable<IPlaylist>> Playlists { get; }

        Task<IPlaylist> CreatePlaylistAsync(string name);
    }
}
