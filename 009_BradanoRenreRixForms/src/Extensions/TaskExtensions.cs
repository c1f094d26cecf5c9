using System;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;

namespace Bradano.RenreRix.Forms.Extensions
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Lets the task run on unawaited; its fault is observed so it is not raised later as an
        /// unobserved task exception.
        /// </summary>
        public static void FireAndForget(this Task task) =>
            task.ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);

        /// <summary>
        /// Takes a cold observable, such as a command's Execute(), as a choice to be made later: it
        /// runs each time the function returned is called, and not before.
        /// </summary>
        public static Func<Task> Enlist<T>(this IObservable<T> observable) =>
            () => observable.DefaultIfEmpty().ToTask();
    }
}
