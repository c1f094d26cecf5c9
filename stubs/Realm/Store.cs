// Stand-in for the Realm .NET storage engine (package Realm), written from this app's callers.
// The objects of one realm file live in memory, shared by every instance open on that path, and are
// written back as JSON on each committed Write: one row per object with its stored properties by
// stored name, links as {"$ref": id}, and each class's signature to detect schema changes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Realms.Exceptions;
using Realms.Schema;

namespace Realms
{
    internal sealed class Store
    {
        private static readonly Dictionary<string, Store> Stores = new Dictionary<string, Store>(StringComparer.Ordinal);
        private static readonly JsonSerializer Json = JsonSerializer.Create(new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });

        private readonly object _gate = new object();
        private readonly string _path;
        private readonly Dictionary<RealmObject, long> _ids = new Dictionary<RealmObject, long>(ReferenceEqualityComparer.Instance);
        private readonly Dictionary<Type, SortedDictionary<long, RealmObject>> _byType = new Dictionary<Type, SortedDictionary<long, RealmObject>>();
        private readonly Dictionary<(Type, object), RealmObject> _byKey = new Dictionary<(Type, object), RealmObject>();
        private readonly HashSet<RealmObject> _removed = new HashSet<RealmObject>(ReferenceEqualityComparer.Instance);
        private readonly Dictionary<long, RealmObject> _removedSinceSave = new Dictionary<long, RealmObject>();
        private RealmConfiguration _config;
        private long _nextId;
        private bool _launched;
        private (DateTime, long)? _stamp;
        private Thread _writer;

        private Store(string path)
        {
            _path = path;
        }

        public static Store Open(RealmConfiguration config)
        {
            Store store;
            lock (Stores)
            {
                if (!Stores.TryGetValue(config.DatabasePath, out store))
                {
                    Stores[config.DatabasePath] = store = new Store(config.DatabasePath);
                }
            }
            // Any thread may open and use this store, guarded only by the lock; Realm instead
            // binds each instance and its objects to the thread that opened it and throws when
            // they are used on another thread.
            lock (store._gate)
            {
                // A later Open of the same path with a different configuration simply replaces
                // this one; Realm throws RealmMismatchedConfigException when an instance on that
                // path was opened with an incompatible configuration.
                store._config = config;
                // Read the file again when it changed (or vanished) since this process last read or wrote it.
                if (store._writer == null && (!store._launched || store._stamp == null || store._stamp != store.Stamp()))
                {
                    store.Load();
                }
                if (!store._launched)
                {
                    store._launched = true;
                    var size = (ulong)new FileInfo(store._path).Length;
                    // Both arguments are the file length, while Realm passes the total file size
                    // and the bytes actually in use; here compacting only rewrites the JSON file.
                    if (config.ShouldCompactOnLaunch?.Invoke(size, size) == true)
                    {
                        store.Save();
                    }
                }
            }
            return store;
        }

        public static void Delete(RealmConfiguration config)
        {
            Store store;
            lock (Stores)
            {
                Stores.TryGetValue(config.DatabasePath, out store);
            }
            lock (store?._gate ?? Stores)
            {
                store?.Clear();
                if (File.Exists(config.DatabasePath))
                {
                    File.Delete(config.DatabasePath);
                }
            }
        }

        public bool Contains(RealmObject obj)
        {
            lock (_gate)
            {
                return _ids.ContainsKey(obj);
            }
        }

        public RealmObject Find(Type type, object key)
        {
            lock (_gate)
            {
                if (StoredType.Of(type).PrimaryKey == null)
                {
                    // Realm throws RealmClassLacksPrimaryKeyException for a class without a
                    // primary key; this stub throws ArgumentException.
                    throw new ArgumentException($"{type.Name} has no [PrimaryKey] property.");
                }
                Scrub();
                return _byKey.TryGetValue((type, key), out var obj) ? obj : null;
            }
        }

        public List<RealmObject> Snapshot(Type type)
        {
            lock (_gate)
            {
                Scrub();
                return _byType.TryGetValue(type, out var objects) ? objects.Values.ToList() : new List<RealmObject>();
            }
        }

        public void Write(Action action)
        {
            lock (_gate)
            {
                if (_writer != null)
                {
                    throw new RealmInvalidTransactionException("The realm is already in a write transaction.");
                }
                _writer = Thread.CurrentThread;
                try
                {
                    action();
                    Save();
                }
                catch
                {
                    // Roll back to the last committed file.
                    Load();
                    throw;
                }
                finally
                {
                    _writer = null;
                }
            }
        }

        public RealmObject Add(RealmObject obj, bool update)
        {
            lock (_gate)
            {
                CheckWriting();
                if (_ids.ContainsKey(obj))
                {
                    return obj;
                }
                var stored = StoredType.Of(obj.GetType());
                var key = stored.PrimaryKey?.Get(obj);
                if (stored.PrimaryKey != null && _byKey.TryGetValue((stored.Type, key), out var existing))
                {
                    if (!update)
                    {
                        throw new RealmDuplicatePrimaryKeyValueException($"A {stored.Type.Name} with primary key '{key}' already exists.");
                    }
                    foreach (var property in stored.Properties)
                    {
                        property.Set(existing, property.Get(obj));
                    }
                    NormalizeLists(existing);
                    obj = existing;
                }
                else
                {
                    Register(obj, ++_nextId);
                }
                AddLinks(obj, update);
                return obj;
            }
        }

        public void Remove(RealmObject obj)
        {
            lock (_gate)
            {
                CheckWriting();
                if (!_ids.Remove(obj, out var id))
                {
                    throw new ArgumentException("The object is not managed by this realm.", nameof(obj));
                }
                _byType[obj.GetType()].Remove(id);
                var primaryKey = StoredType.Of(obj.GetType()).PrimaryKey;
                if (primaryKey != null && _byKey.TryGetValue((obj.GetType(), primaryKey.Get(obj)), out var keyed) && keyed == obj)
                {
                    _byKey.Remove((obj.GetType(), primaryKey.Get(obj)));
                }
                _removed.Add(obj);
                _removedSinceSave[id] = obj;
                obj.Store = null;
            }
        }

        private void CheckWriting()
        {
            if (_writer != Thread.CurrentThread)
            {
                throw new RealmInvalidTransactionException("Objects can be added or removed only inside Write.");
            }
        }

        private void Register(RealmObject obj, long id)
        {
            _ids[obj] = id;
            if (!_byType.TryGetValue(obj.GetType(), out var objects))
            {
                _byType[obj.GetType()] = objects = new SortedDictionary<long, RealmObject>();
            }
            objects[id] = obj;
            var primaryKey = StoredType.Of(obj.GetType()).PrimaryKey;
            if (primaryKey != null)
            {
                _byKey[(obj.GetType(), primaryKey.Get(obj))] = obj;
            }
            _nextId = Math.Max(_nextId, id);
            obj.Store = this;
            NormalizeLists(obj);
        }

        /// <summary>Managed lists are List&lt;T&gt; of their own, so removals can update them.</summary>
        private static void NormalizeLists(RealmObject obj)
        {
            foreach (var property in StoredType.Of(obj.GetType()).Properties.Where(p => p.ItemType != null))
            {
                var list = property.NewList();
                foreach (var item in (IEnumerable)property.Get(obj) ?? Array.Empty<object>())
                {
                    list.Add(item);
                }
                property.Set(obj, list);
            }
        }

        /// <summary>Adds the objects that obj refers to and points obj at their managed copies.</summary>
        private void AddLinks(RealmObject obj, bool update)
        {
            foreach (var property in StoredType.Of(obj.GetType()).Properties.Where(p => p.IsLink))
            {
                var value = property.Get(obj);
                if (property.ItemType == null && value != null)
                {
                    property.Set(obj, Add((RealmObject)value, update));
                }
                else if (value is IList list)
                {
                    for (var i = 0; i < list.Count; i++)
                    {
                        if (list[i] != null)
                        {
                            list[i] = Add((RealmObject)list[i], update);
                        }
                    }
                }
            }
        }

        /// <summary>Clears links to removed objects.</summary>
        private void Scrub()
        {
            if (_removed.Count == 0)
            {
                return;
            }
            foreach (var obj in _ids.Keys)
            {
                foreach (var property in StoredType.Of(obj.GetType()).Properties.Where(p => p.IsLink))
                {
                    var value = property.Get(obj);
                    if (property.ItemType == null && value != null && _removed.Contains((RealmObject)value))
                    {
                        property.Set(obj, null);
                    }
                    else if (value is IList list)
                    {
                        for (var i = list.Count - 1; i >= 0; i--)
                        {
                            if (list[i] == null || _removed.Contains((RealmObject)list[i]))
                            {
                                list.RemoveAt(i);
                            }
                        }
                    }
                }
            }
            _removed.Clear();
        }

        private void Clear()
        {
            foreach (var obj in _ids.Keys)
            {
                obj.Store = null;
            }
            _ids.Clear();
            _byType.Clear();
            _byKey.Clear();
            _removed.Clear();
            _nextId = 0;
            _stamp = null;
        }

        private (DateTime, long)? Stamp()
            => File.Exists(_path) ? (File.GetLastWriteTimeUtc(_path), new FileInfo(_path).Length) : null;

        private void Save()
        {
            Scrub();
            // Objects linked after they were added (set on a managed object inside Write) join the realm.
            foreach (var obj in _ids.Keys.ToList())
            {
                AddLinks(obj, update: true);
            }
            var schema = new JObject();
            var rows = new JArray();
            foreach (var (type, objects) in _byType.Where(entry => entry.Value.Count > 0))
            {
                var stored = StoredType.Of(type);
                schema[stored.Key] = stored.Signature;
                foreach (var (id, obj) in objects)
                {
                    var row = new JObject { ["$type"] = stored.Key, ["$id"] = id };
                    foreach (var property in stored.Properties)
                    {
                        row[property.Name] = ToToken(property, property.Get(obj));
                    }
                    rows.Add(row);
                }
            }
            var root = new JObject { ["nextId"] = _nextId, ["schema"] = schema, ["objects"] = rows };
            var temporary = _path + ".tmp";
            File.WriteAllText(temporary, root.ToString(Formatting.None));
            File.Move(temporary, _path, overwrite: true);
            _stamp = Stamp();
            _removedSinceSave.Clear();
        }

        /// <summary>
        /// Reads the file. Objects already in memory (or removed since the last save) are refilled in
        /// place, so a rolled-back Write leaves the objects callers hold valid, with their old values.
        /// </summary>
        private void Load()
        {
            var previous = new Dictionary<long, RealmObject>(_removedSinceSave);
            foreach (var (obj, id) in _ids)
            {
                previous[id] = obj;
            }
            _removedSinceSave.Clear();
            Clear();
            if (!File.Exists(_path))
            {
                try
                {
                    Save();
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    throw new RealmFileAccessErrorException($"Cannot create the realm file {_path}: {e.Message}", e);
                }
                return;
            }
            try
            {
                JObject root;
                using (var reader = new JsonTextReader(File.OpenText(_path)) { DateParseHandling = DateParseHandling.None })
                {
                    root = JObject.Load(reader);
                }
                var types = new Dictionary<string, StoredType>();
                foreach (var (key, signature) in (JObject)root["schema"])
                {
                    var type = RealmSchema.Resolve(key);
                    // SchemaVersion and MigrationCallback play no part: any class change either
                    // throws or deletes the file, while Realm migrates automatically when the
                    // schema version is raised.
                    if (type == null || StoredType.Of(type).Signature != (string)signature)
                    {
                        if (!_config.ShouldDeleteIfMigrationNeeded)
                        {
                            throw new RealmMigrationNeededException($"The classes no longer match {_path} ({key}).");
                        }
                        File.Delete(_path);
                        Load();
                        return;
                    }
                    types[key] = StoredType.Of(type);
                }
                var rows = ((JArray)root["objects"]).Cast<JObject>().ToList();
                var byId = new Dictionary<long, RealmObject>();
                foreach (var row in rows)
                {
                    var type = types[(string)row["$type"]].Type;
                    var id = (long)row["$id"];
                    byId[id] = previous.TryGetValue(id, out var known) && known.GetType() == type
                        ? known
                        : (RealmObject)Activator.CreateInstance(type, nonPublic: true);
                }
                foreach (var row in rows)
                {
                    var obj = byId[(long)row["$id"]];
                    foreach (var property in types[(string)row["$type"]].Properties)
                    {
                        property.Set(obj, FromToken(property, row[property.Name], byId));
                    }
                    Register(obj, (long)row["$id"]);
                }
                _nextId = Math.Max(_nextId, (long)root["nextId"]);
                _stamp = Stamp();
            }
            catch (Exception e) when (!(e is RealmException))
            {
                Clear();
                throw new RealmFileAccessErrorException($"Cannot read the realm file {_path}: {e.Message}", e);
            }
        }

        private JToken ToToken(StoredProperty property, object value)
        {
            if (value == null)
            {
                return JValue.CreateNull();
            }
            if (!property.IsLink)
            {
                return JToken.FromObject(value, Json);
            }
            if (property.ItemType == null)
            {
                return new JObject { ["$ref"] = _ids[(RealmObject)value] };
            }
            return new JArray(((IEnumerable)value).Cast<RealmObject>().Select(item => new JObject { ["$ref"] = _ids[item] }));
        }

        private static object FromToken(StoredProperty property, JToken token, Dictionary<long, RealmObject> byId)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return property.ItemType != null ? property.NewList() : null;
            }
            if (!property.IsLink)
            {
                var type = property.ItemType == null ? property.Field.FieldType : typeof(List<>).MakeGenericType(property.ItemType);
                return token.ToObject(type, Json);
            }
            if (property.ItemType == null)
            {
                return byId[(long)token["$ref"]];
            }
            var list = property.NewList();
            foreach (var item in token)
            {
                list.Add(byId[(long)item["$ref"]]);
            }
            return list;
        }
    }
}
