// Stand-in for Java.Lang (Mono.Android): the peer base class and the exception roots.
using System;

namespace Java.Lang
{
    /// <summary>Base of every Java peer; here a plain managed object.</summary>
    public class Object : IDisposable
    {
        public void Dispose()
        {
            Dispose(true);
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
