/*
 * Playlist preferences exposed as observables with matching setters: the default end action, and a
 * start action of Play or Pause.
 */
using System;
using Bradano.Meps.RenreRix.Userdata.Playlists;

namespace Bradano.RenreRix.Forms.Services.Playlists
{
    public interface IPlaylistPreferences
    {
        IObservable<EndAction> DefaultEndAction { get; }
        IObservable<StartAction> StartAction { get; }
        void SetDefaultEndAction(EndAction defaultEndAction);
        void SetStartAction(StartAction startAction);
    }
    
    public enum StartAction
    {
        Play,
        Pause
    }
}
