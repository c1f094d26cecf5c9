/*
 * Publishes whether network activity is going on through a BehaviorSubject that starts false, so
 * each new subscriber gets the current value at once. Active filters out repeats, or uses
 * TestInstance's stream when one is set in the current async flow.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;

namespace Bradano.Meps.XPlat.Plugins
{
    /// <summary>
    /// Records network usage across the app
    /// </summary>
    public static class NetworkActivity
    {
        internal static readonly BehaviorSubject<bool /* alive */> ActivitySubject = new(false);

        private static readonly AsyncLocal<INetworkActivity> LocalTestInstance = new();

        public static IObservable<bool> Active => TestInstance?.Active ?? ActivitySubject.AsObservable().DistinctUntilChanged();

        public static INetworkActivity TestInstance
        {
            get => LocalTestInstance.Value;
            set => LocalTestInstance.Value = value;
        }
    }
}
