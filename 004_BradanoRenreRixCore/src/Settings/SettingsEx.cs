/*
 * Maps T to the matching typed ISettings.GetValueOrDefault overload by its TypeCode, passing the
 * value through object in both directions. A read that throws returns the caller's default, and a
 * type with no overload is reported as NotSupportedException.
 */
using System;
using Plugin.Settings.Abstractions;

namespace Bradano.RenreRix.Core.Settings
{
    public static class SettingsEx
    {
        /// <summary>
        /// Reads a bool, int, long, double, string or DateTime setting; a value that cannot be read
        /// as T gives defaultValue instead of an exception.
        /// </summary>
        public static T GetValueOrDefaultSafely<T>(this ISettings settings, string key, T defaultValue = default)
        {
            try
            {
                // The boxed default is unboxed as each case's own type; for string, a null default
                // stays null.
                object value = defaultValue;
                switch (Type.GetTypeCode(typeof(T)))
                {
                    case TypeCode.Boolean: value = settings.GetValueOrDefault(key, (bool)value); break;
                    case TypeCode.Int32: value = settings.GetValueOrDefault(key, (int)value); break;
                    case TypeCode.Int64: value = settings.GetValueOrDefault(key, (long)value); break;
                    case TypeCode.Double: value = settings.GetValueOrDefault(key, (double)value); break;
                    case TypeCode.String: value = settings.GetValueOrDefault(key, (string)value); break;
                    case TypeCode.DateTime: value = settings.GetValueOrDefault(key, (DateTime)value); break;
                    // A type with no case, such as decimal, or a nullable int whose TypeCode is
                    // Object, ends up here.
                    default: throw new NotSupportedException(typeof(T).Name + " settings are not stored");
                }

                return (T)value;
            }
            catch (Exception ex) when (!(ex is NotSupportedException))
            {
                return defaultValue;
            }
        }
    }
}
