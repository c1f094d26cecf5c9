using System;
using System.Threading;
using System.Threading.Tasks;

namespace Bradano.RenreRix.Core.Primitives
{
    /// <summary>
    /// A flag read and written from several threads.
    /// </summary>
    public sealed class ThreadSafeBoolean
    {
        private int _value;

        public ThreadSafeBoolean(bool value)
        {
            _value = value ? 1 : 0;
        }

        public bool Value
        {
            get => Volatile.Read(ref _value) == 1;
            set => Interlocked.Exchange(ref _value, value ? 1 : 0);
        }

        public static explicit operator bool(ThreadSafeBoolean flag) => flag.Value;

        /// <summary>
        /// Sets the value now and puts the previous one back after the delay.
        /// </summary>
        public void SetAndRevertAfterDelay(bool value, TimeSpan delay)
        {
            var previous = Interlocked.Exchange(ref _value, value ? 1 : 0) == 1;
            Task.Delay(delay).ContinueWith(_ => Value = previous);
        }
    }
}
