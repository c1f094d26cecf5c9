using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Bradano.RenreRix.Core.Async
{
    /// <summary>
    /// A value made once, on the thread pool, when it is first awaited; later awaits get the same
    /// value (or the same failure).
    /// </summary>
    public class AsyncLazy<T> : Lazy<Task<T>>
    {
        public AsyncLazy(Func<T> valueFactory)
            : base(() => Task.Run(valueFactory))
        {
        }

        public TaskAwaiter<T> GetAwaiter()
        {
            return Value.GetAwaiter();
        }
    }
}
