/*
 * Helpers that run work on ReactiveUI's main-thread scheduler by scheduling a single Unit through
 * ObserveOn.
 */
using System;
using System.Threading.Tasks;
using ReactiveUI;
using static System.Reactive.Linq.Observable;

namespace Bradano.RenreRix.Forms.Utilities
{
    public static class UIThread
    {
        public static void Dispatch(Action action) => Return(System.Reactive.Unit.Default).ObserveOn(RxApp.MainThreadScheduler).Subscribe(_ => action());
        public static Task DispatchAsync(Action action)
        {
            var tcs = new TaskCompletionSource<object>();
            // The returned task completes after the action runs on the main thread, or carries its
            // exception.
            Return(System.Reactive.Unit.Default).Take(1).ObserveOn(RxApp.MainThreadScheduler).Subscribe(_ =>
            {
                try
                {
                    action();
                    tcs.TrySetResult(null);
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            });
            return tcs.Task;
        }
        /// <summary>
        /// Nothing runs until subscription, and the emitted Task is handed to observers without
        /// being awaited.
        /// </summary>
        public static IObservable<Task> RunAsync(Func<Task> taskFunc) => Return(System.Reactive.Unit.Default).
            ObserveOn(RxApp.MainThreadScheduler).
            Select(async _ => await taskFunc());
    }
}
