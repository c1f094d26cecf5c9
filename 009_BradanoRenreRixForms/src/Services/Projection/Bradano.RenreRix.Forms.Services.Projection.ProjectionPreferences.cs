/*
 * Keeps the video-out choice in settings, publishes it as an observable and starts or stops
 * projection to match. The constructor loads the stored value, seeds a BehaviorSubject with it and
 * applies it at once. SetProjectionEnabled reads the subject's current value and, only when the
 * request differs, saves the setting, publishes the new value and then starts or stops projecting,
 * in that order.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Plugin.Settings.Abstractions;
using Bradano.Meps.XPlat.Media.Projection;

namespace Bradano.RenreRix.Forms.Services.Projection
{
    /// <summary>
    /// Preferred projection settings.
    /// </summary>
    public sealed class ProjectionPreferences : IProjectionPreferences
    {
        /// <summary>
        /// Settings key for the on/off choice; a missing entry reads as off.
        /// </summary>
        private const string VideoOutSettingKey = "video_out_enabled";

        private readonly ISettings _settings = default!;
        private readonly IProjectionConfiguration _configuration = default!;
        /// <summary>
        /// Holds the latest value so new subscribers get it at once and SetProjectionEnabled can
        /// compare against it.
        /// </summary>
        private readonly BehaviorSubject<bool> _projectionEnabledSubject = default!;

        /// <summary>
        /// Initializes a new instance of the <see cref="ProjectionPreferences"/> class.
        /// </summary>
        /// <param name="settings">Settings collection.</param>
        /// <param name="configuration">Projection configuration provider.</param>
        public ProjectionPreferences(
            ISettings? settings = default,
            IProjectionConfiguration? configuration = default)
        {
            // Without arguments, falls back to the service locator and the shared configuration.
            _settings = settings ?? CommonServiceLocator.ServiceLocator.Current.GetInstance<ISettings>();
            _configuration = configuration ?? ProjectionConfiguration.Current;

            var projectionEnabled = _settings.GetValueOrDefault(VideoOutSettingKey, false);

            _projectionEnabledSubject = new BehaviorSubject<bool>(projectionEnabled);

            ProjectionEnabled = _projectionEnabledSubject.AsObservable();

            // Applies the stored choice on construction, so projection starts if it was left on.
            ToggleProjecting(projectionEnabled);
        }

        /// <inheritdoc/>
        public IObservable<bool> ProjectionEnabled { get; }

        /// <inheritdoc/>
        public void SetProjectionEnabled(bool enabled) =>
            ProjectionEnabled
            .Take(1)
            .Where(current => current != enabled)
            .Do(_ => _settings.AddOrUpdateValue(VideoOutSettingKey, enabled))
            .Do(_ => _projectionEnabledSubject.OnNext(enabled))
            .Do(_ => ToggleProjecting(enabled))
            .Subscribe();

        /// <summary>
        /// Only drives the configuration; the setting and the subject are not touched here.
        /// </summary>
        private void ToggleProjecting(bool enabled)
        {
            if (enabled)
            {
                _configuration.StartProjecting();
            }
            else
            {
                _configuration.StopProjecting();
            }
        }
    }
}
