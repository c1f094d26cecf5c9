/*
 * Exposes the playlist start action and default end action as observable settings, stored under
 * start_action and default_end_action. The defaults are Play and Loop. Stored strings are parsed
 * back into the enums by member name. Each setter reads the current value once and writes only
 * when it differs from the request.
 */
using System;
using System.Reactive.Linq;
using CommonServiceLocator;
using Plugin.Settings.Abstractions;
using Bradano.RenreRix.Core.Settings;
using EndAction = Bradano.Meps.RenreRix.Userdata.Playlists.EndAction;

namespace Bradano.RenreRix.Forms.Services.Playlists
{
    public sealed class PlaylistPreferences : IPlaylistPreferences
    {
        private readonly ObservableSetting<StartAction> _startActionSetting;
        private readonly ObservableSetting<EndAction> _endActionSetting;

        public PlaylistPreferences(ISettings? settings = null)
        {
            settings = settings ??
                       ServiceLocator.Current.GetInstance<ISettings>();

            // Enum.Parse throws on a stored string that names no EndAction member.
            _endActionSetting = new ObservableSetting<EndAction>(
                settings,
                "default_end_action",
                defaultValue: EndAction.Loop,
                value => (EndAction)Enum.Parse(typeof(EndAction), value)
            );

            _startActionSetting = new ObservableSetting<StartAction>(
                settings,
                "start_action",
                defaultValue: Playlists.StartAction.Play,
                value => (StartAction)Enum.Parse(typeof(StartAction), value)
            );

            // Both observables are captured once here, so the properties always refer to the same
            // setting streams.
            DefaultEndAction = _endActionSetting.Value;
            StartAction = _startActionSetting.Value;
        }

        public IObservable<EndAction> DefaultEndAction { get; }

        public IObservable<StartAction> StartAction { get; }

        public void SetDefaultEndAction(EndAction requestedAction)
        {
            // Take(1) reads only the current value. For example, requesting Loop while Loop is
            // current is filtered out and nothing is written. If the stream emits nothing on
            // subscription, no update happens.
            DefaultEndAction
                .Take(1)
                .Where(current => current != requestedAction)
                .Do(_ => _endActionSetting.Update(requestedAction))
                .Subscribe();
        }

        public void SetStartAction(StartAction requestedAction)
        {
            StartAction
                .Take(1)
                .Where(current => current != requestedAction)
                .Do(_ => _startActionSetting.Update(requestedAction))
                .Subscribe();
        }
    }
}
