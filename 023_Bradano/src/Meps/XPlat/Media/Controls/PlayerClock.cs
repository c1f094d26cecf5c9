/*
 * Counts playback time in whole-second steps up to a fixed duration and publishes the count as the
 * Position property. Start builds an interval timer that resumes from the current Position. Set
 * replaces the timer with one fixed value and calls Start again if the clock was ticking. Stop
 * disposes the timer. Ended reports when Position reaches the duration.
 */
using System;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace Bradano.Meps.XPlat.Media.Controls
{
    internal class PlayerClock : ReactiveObject
    {
        internal const int TickFrequency = 1000;
        private static readonly TimeSpan Tick = TimeSpan.FromMilliseconds(TickFrequency);

        private readonly TimeSpan _duration;
        private readonly IScheduler _scheduler;
        
        private IDisposable _timer;
        
        public PlayerClock(TimeSpan duration, IScheduler scheduler = null)
        {
            // A zero or negative duration is rejected, so later range checks always have a
            // positive upper bound.
            if (duration <= TimeSpan.Zero)
            {
                throw new ArgumentException(nameof(duration));
            }

            _duration = duration;
            _scheduler = scheduler;
            
            // Ended is cold, so IsTicking is cleared on reaching the end only while something is
            // subscribed.
            Ended = this
                .ObservableForProperty(q => q!.Position)
                .Select(q => q.Value)
                .Where(position => position >= _duration)
                .Do(_ =>
                {
                    IsTicking = false;
                })
                .Select(_ => Unit.Default);
        }

        [ObservableAsProperty]
        public TimeSpan Position { get; }

        public IObservable<Unit> Ended { get; }

        private bool IsTicking { get; set; }

        public void Start()
        {
            // Resumes from a Position strictly inside the range; one at zero or at the end starts
            // over from zero.
            var lastPosition = Position > TimeSpan.Zero && Position < _duration
                ? Position
                : TimeSpan.Zero;

            IsTicking = true;

            _timer?.Dispose();

            // With lastPosition 0 and duration 3s, Scan yields 1s, 2s and 3s; then 4s fails
            // TakeWhile and the sequence completes, leaving Position at the duration.
            _timer = Observable
                .Interval(Tick, _scheduler ?? DefaultScheduler.Instance)
                .Scan(lastPosition, (cycle, cycles) => cycle.Add(Tick))
                .TakeWhile(cycles => cycles <= _duration)
                .Do(_ =>
                {
                    // IsTicking is set when Start runs and again at each tick, so a Set within the
                    // first second after Start restarts ticking.
                    IsTicking = true;
                })
                .ToPropertyEx(this, q => q.Position, lastPosition);
        }

        public void Set(TimeSpan position)
        {
            if (position < TimeSpan.Zero || position > _duration)
            {
                throw new ArgumentException("The requested position is invalid.", nameof(position));
            }

            // Drops the fraction so positions line up with the whole-second ticks; for example,
            // 2.7s becomes 2s.
            position = TimeSpan.FromSeconds(((int) position.TotalSeconds));
            
            _timer?.Dispose();
            
            _timer = Observable
                .Return(position)
                .ToPropertyEx(this, q => q.Position);

            if (IsTicking)
            {
                Start();
            }
        }

        public void Stop()
        {
            _timer?.Dispose();
            
            IsTicking = false;
        }
    }
}
