// Stand-in for the Realm .NET Realm instance API (package Realm), written from this app's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Realms
{
    /// <summary>
    /// One open view of a realm file. All instances for one path share the same objects in memory;
    /// objects returned by Find and All are those objects, so changes made to them inside Write are
    /// saved when Write returns.
    /// </summary>
    public sealed class Realm : IDisposable
    {
        private readonly Store _store;

        private Realm(Store store)
        {
            _store = store;
        }

        public bool IsClosed { get; private set; }

        /// <summary>Opens (creating if absent) the file at config.DatabasePath.</summary>
        public static Realm GetInstance(RealmConfiguration config)
            => new Realm(Store.Open(config ?? throw new ArgumentNullException(nameof(config))));

        /// <summary>Deletes the file and forgets the objects of every instance open on it.</summary>
        public static void DeleteRealm(RealmConfiguration configuration) => Store.Delete(configuration);

        /// <summary>The object of type T with that primary key, or null.</summary>
        public T Find<T>(string primaryKey) where T : RealmObject => (T)Live.Find(typeof(T), primaryKey);

        /// <summary>A query over the objects of type T, read afresh each time it is enumerated.</summary>
        public IQueryable<T> All<T>() where T : RealmObject => new Results<T>(this).AsQueryable();

        /// <summary>Runs the action as one transaction: saved on return, rolled back on an exception.</summary>
        public void Write(Action action) => Live.Write(action);

        /// <summary>
        /// Adds the object and the objects it refers to. With update false an existing primary key
        /// throws; with update true the existing object takes the new values and is returned.
        /// </summary>
        public T Add<T>(T obj, bool update = false) where T : RealmObject
            => (T)Live.Add(obj ?? throw new ArgumentNullException(nameof(obj)), update);

        /// <summary>Removes the object; links to it become null and lists drop it.</summary>
        public void Remove(RealmObject obj) => Live.Remove(obj ?? throw new ArgumentNullException(nameof(obj)));

        public void Dispose() => IsClosed = true;

        private Store Live => IsClosed ? throw new ObjectDisposedException(nameof(Realm), "The realm is closed.") : _store;

        private sealed class Results<T> : IEnumerable<T> where T : RealmObject
        {
            private readonly Realm _realm;

            public Results(Realm realm)
            {
                _realm = realm;
            }

            public IEnumerator<T> GetEnumerator() => _realm.Live.Snapshot(typeof(T)).Cast<T>().GetEnumerator();

            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }
}
