/*
 * Stores the playlist start action and default end action in settings, exposes each as an
 * observable, and writes a new value only when it differs from the current one.
 */
using System;
using System.Reactive.Linq;

using Bradano.RenreRix.Core.Settings;
using Bradano.Meps.RenreRix.Userdata.Playlists;
using Plugin.Settings.Abstractions;

namespace Bradano.RenreRix.App.Services.Playlists
{
    public sealed class PlaylistPreferences : IPlaylistPreferences
    {
        private readonly ObservableSetting<EndAction> _endActionSetting;
        private readonly ObservableSetting<StartAction> _startActionSetting;

        public PlaylistPreferences(ISettings settings = null)
        {
            // If no settings are given, the ISettings instance comes from the service locator.
            settings = settings ?? CommonServiceLocator.ServiceLocator.Current.GetInstance<ISettings>();

            // Stored names are parsed with Enum.Parse, which throws on unknown names; Freeze and
            // Play are the defaults.
            _endActionSetting = new ObservableSetting<EndAction>(settings, "default_end_action", EndAction.Freeze, value => (EndAction)System.Enum.Parse(typeof(EndAction), value));
            _startActionSetting = new ObservableSetting<StartAction>(settings, "start_action", Playlists.StartAction.Play, value => (StartAction)System.Enum.Parse(typeof(StartAction), value));

            DefaultEndAction = _endActionSetting.Value;
            StartAction = _startActionSetting.Value;
        }

        public IObservable<EndAction> DefaultEndAction { get; }
        public IObservable<StartAction> StartAction { get; }

        public void SetDefaultEndAction(EndAction requestedAction) 
            => DefaultEndAction.Take(1).Where(current => current != requestedAction).Do(_ => _endActionSetting.Update(requestedAction)).Subscribe();

        public void SetStartAction(StartAction requestedAction) 
            => StartAction.Take(1).Where(current => current != requestedAction).Do(_ => _startActionSetting.Update(requestedAction)).Subscribe();
    }
}
