// Stand-in for Java.Lang (Mono.Android): the peer base class and the exception roots.
using System;

namespace Java.Lang
{
    /// <summary>Base of every Java peer; here a plain managed object.</summary>
    public class Object : IDisposable
    {
        private static long _handles;

        public Object()
        {
            Handle = new IntPtr(System.Threading.Interlocked.Increment(ref _handles));
        }

        /// <summary>Wraps an existing peer; here it makes a new object like the plain constructor.</summary>
        public Object(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : this()
        {
        }

        /// <summary>The peer's handle: non-zero until the object is disposed.</summary>
        public IntPtr Handle { get; private set; }

        public static implicit operator Object(string value) => value == null ? null : new String(value);

        public void Dispose()
        {
            Dispose(true);
            Handle = IntPtr.Zero;
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    public class Throwable : System.Exception
    {
        public Throwable(string message = null, System.Exception inner = null) : base(message, inner)
        {
        }
    }

    public class Exception : Throwable
    {
        public Exception(string message = null, System.Exception inner = null) : base(message, inner)
        {
        }
    }

    public class RuntimeException : Exception
    {
        public RuntimeException(string message = null, System.Exception inner = null) : base(message, inner)
        {
        }
    }

    public class IllegalStateException : RuntimeException
    {
        public IllegalStateException(string message = null) : base(message)
        {
        }
    }

    /// <summary>java.lang.String: equal to another string of the same text.</summary>
    public sealed class String : Object
    {
        private readonly string _value;

        public String(string value)
        {
            _value = value;
        }

        public override bool Equals(object obj) => obj is String other && other._value == _value;

        public override int GetHashCode() => _value.GetHashCode();

        public override string ToString() => _value;
    }

    public interface IRunnable
    {
        void Run();
    }

    public sealed class Runnable : Object, IRunnable
    {
        private readonly Action _action;

        public Runnable(Action action)
        {
            _action = action;
        }

        public void Run() => _action();
    }

    /// <summary>A Java class handle; here the managed type itself.</summary>
    public sealed class Class : Object
    {
        private Class(Type type)
        {
            Type = type;
        }

        public Type Type { get; }

        public string Name => Type.FullName;

        public static Class FromType(Type type) => new Class(type);
    }
}
