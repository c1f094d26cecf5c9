/*
 * Exposes the playlist start action (Play or Pause) and the default end action as observables,
 * each changed through its own setter.
 */
using Bradano.Meps.RenreRix.Userdata.Playlists;
using System;

namespace Bradano.RenreRix.App.Services.Playlists
{
    public enum StartAction
    {
        Play,
        Pause
    }

    public interface IPlaylistPreferences
    {
        IObservable<EndAction> DefaultEndAction { get; }
        IObservable<StartAction> StartAction { get; }

        void SetDefaultEndAction(EndAction defaultEndAction);
        void SetStartAction(StartAction startAction);
    }
}
