// Stand-in for the Realm .NET default-schema registration (package Realm), written from this app's callers.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Realms.Schema
{
    public sealed class RealmSchema
    {
        private static readonly ConcurrentDictionary<string, Type> DefaultTypes = new ConcurrentDictionary<string, Type>();

        private RealmSchema()
        {
        }

        /// <summary>Registers model classes, so the realm file can name them when it is read back.</summary>
        public static void AddDefaultTypes(IEnumerable<Type> types)
        {
            foreach (var type in types)
            {
                DefaultTypes[StoredType.Of(type).Key] = type;
            }
        }

        internal static Type Resolve(string key)
            => DefaultTypes.TryGetValue(key, out var type) ? type : Type.GetType(key, throwOnError: false);
    }
}
