/*
 * Stores whether video output projection is enabled, exposes that flag as an observable, and
 * starts or stops projection on the configuration to match it. The constructor reads the stored
 * flag, seeds a BehaviorSubject with it and applies it once. SetProjectionEnabled saves the
 * setting, publishes the new value and toggles projection, but only when the value actually
 * changes.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using CommonServiceLocator;
using Plugin.Settings.Abstractions;
using ReactiveUI;
using Bradano.Meps.XPlat.Media.Projection;
using Xamarin.Essentials;

namespace Bradano.RenreRix.App.Services.Projection
{
    public sealed class ProjectionPreferences : IProjectionPreferences
    {
        private const string VideoOutSettingKey = "video_out_enabled";
        private readonly ISettings _settings;
        private readonly IProjectionConfiguration _configuration;
        private readonly BehaviorSubject<bool> _projectionEnabledSubject;

        /// <summary>
        /// When settings is omitted it is resolved through the service locator, which therefore
        /// must already be configured.
        /// </summary>
        public ProjectionPreferences(
            ISettings? settings = null,
            IProjectionConfiguration? configuration = null)
        {
            _settings = settings ?? ServiceLocator.Current.GetInstance<ISettings>();
            _configuration = configuration ?? ProjectionConfiguration.Current;
            var projectionEnabled = _settings.GetValueOrDefault(VideoOutSettingKey, false);
            _projectionEnabledSubject = new BehaviorSubject<bool>(projectionEnabled);
            ProjectionEnabled = _projectionEnabledSubject.AsObservable();

            // UWP startup path can occasionally miss one BehaviorSubject
            // emission + ToggleProjecting() invocation.
            // As we can not configure the window startup, we add a fail-safe to
            // read the setting after initialization and re-apply it.
            if (DeviceInfo.Platform == DevicePlatform.UWP)
            {
                // On UWP, Interval with Take(1) fires a single tick, applying the initial value
                // once after two seconds on the main thread scheduler instead of immediately.
                Observable
                    .Interval(TimeSpan.FromSeconds(2))
                    .Take(1)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(_ => { ToggleProjecting(projectionEnabled); });
            }
            else
            {
                ToggleProjecting(projectionEnabled);
            }
        }

        public IObservable<bool> ProjectionEnabled { get; }

        public void SetProjectionEnabled(bool enabled)
        {
            // Subscribing to the BehaviorSubject replays its current value synchronously, and
            // Take(1) reads just that value. If it already equals enabled, nothing runs, so
            // repeated calls never restart projection. Otherwise the setting is saved before
            // subscribers see the new value, and projection is toggled last.
            ProjectionEnabled
                .Take(1)
                .Where(current => current != enabled)
                .Do(_ => _settings.AddOrUpdateValue(VideoOutSettingKey, enabled))
                .Do(_ => _projectionEnabledSubject.OnNext(enabled))
                .Do(_ => ToggleProjecting(enabled))
                .Subscribe();
        }

        private void ToggleProjecting(bool enabled)
        {
            if (enabled)
            {
                _configuration.StartProjecting();
                return;
            }

            _configuration.StopProjecting();
        }
    }
}
