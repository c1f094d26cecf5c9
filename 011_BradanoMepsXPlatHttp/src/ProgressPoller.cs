/*
 * Runs a callback every 500 milliseconds, but only while at least one download id is registered.
 * Each started id holds one subscription to a shared, reference-counted timer, and completing that
 * id disposes it. Once the last subscription goes, the timer stops, and the next start restarts
 * it.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace Bradano.Meps.XPlat.Http
{
    internal sealed class ProgressPoller {
        private readonly IObservable<System.Reactive.Unit> _poller;
        private readonly ConcurrentDictionary<long, IDisposable> _subscriptions =
            new ConcurrentDictionary<long, IDisposable>();

        public ProgressPoller(
            Action callback,
            System.Reactive.Concurrency.IScheduler? scheduler = null)
        {
            // Publish with RefCount makes every subscription share one interval. The callback
            // therefore fires once per tick, however many downloads are active.
            _poller = Observable.Interval(
                    TimeSpan.FromMilliseconds(500),
                    scheduler ??
                    System.Reactive.Concurrency.Scheduler.Default)
                .ObserveOn(scheduler ??
                           System.Reactive.Concurrency.Scheduler.Default)
                .Do(_ => callback())
                .Select(_ => System.Reactive.Unit.Default)
                .Publish()
                .RefCount();
        }

        public void NotifyDownloadStarted(long id) =>
            _subscriptions.TryAdd(
                id,
                _poller.Subscribe());

        /// <summary>
        /// An id that is unknown or already completed is ignored.
        /// </summary>
        public void NotifyDownloadCompleted(long id)
        {
            if (_subscriptions.TryRemove(id, out var subscription))
                subscription.Dispose();
        }
    }
}
