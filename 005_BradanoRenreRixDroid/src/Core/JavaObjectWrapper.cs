/*
 * Holds any managed value inside a Java.Lang.Object for Android APIs that require one.
 */
using Java.Lang;

namespace Bradano.RenreRix.Droid.Core
{
    public class JavaObjectWrapper<T> : Object
    {
        public JavaObjectWrapper(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }
}
