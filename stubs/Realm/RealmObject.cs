// Stand-in for the Realm .NET RealmObject base class (package Realm), written from this app's callers.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Realms
{
    /// <summary>
    /// Base of stored classes. Stored members are the auto-properties of the subclass that carry no
    /// [Ignored]; an IList&lt;T&gt; auto-property left null by the constructor starts as an empty list.
    /// </summary>
    public abstract class RealmObject
    {
        protected RealmObject()
        {
            foreach (var property in StoredType.Of(GetType()).Properties)
            {
                if (property.ItemType != null && property.Get(this) == null)
                {
                    property.Set(this, property.NewList());
                }
            }
        }

        internal Store Store { get; set; }

        /// <summary>True while the object belongs to a realm (added or read, and not removed).</summary>
        public bool IsManaged => Store?.Contains(this) == true;
    }

    /// <summary>The stored properties of one model class.</summary>
    internal sealed class StoredType
    {
        private static readonly ConcurrentDictionary<Type, StoredType> Cache = new ConcurrentDictionary<Type, StoredType>();

        private StoredType(Type type)
        {
            Type = type;
            Key = type.FullName + ", " + type.Assembly.GetName().Name;
            for (var declaring = type; declaring != null && declaring != typeof(RealmObject); declaring = declaring.BaseType)
            {
                const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
                foreach (var info in declaring.GetProperties(flags))
                {
                    var field = declaring.GetField($"<{info.Name}>k__BackingField", flags);
                    if (field != null && !info.IsDefined(typeof(IgnoredAttribute)))
                    {
                        Properties.Add(new StoredProperty(info, field));
                    }
                }
            }
            PrimaryKey = Properties.FirstOrDefault(p => p.Info.IsDefined(typeof(PrimaryKeyAttribute)));
            Signature = string.Join(";", Properties.Select(p => p.Name + ":" + p.Field.FieldType).OrderBy(s => s, StringComparer.Ordinal))
                + (PrimaryKey == null ? string.Empty : ";key=" + PrimaryKey.Name);
        }

        public Type Type { get; }

        /// <summary>"Namespace.Class, Assembly": how the file names the class.</summary>
        public string Key { get; }

        public List<StoredProperty> Properties { get; } = new List<StoredProperty>();

        public StoredProperty PrimaryKey { get; }

        /// <summary>Stored names and types; a file written with another signature needs a migration.</summary>
        public string Signature { get; }

        public static StoredType Of(Type type) => Cache.GetOrAdd(type, t => new StoredType(t));

        /// <summary>The property a query names: by stored ([MapTo]) name first, then by C# name.</summary>
        public static PropertyInfo Member(Type type, string name)
        {
            var stored = typeof(RealmObject).IsAssignableFrom(type) ? Of(type).Properties.FirstOrDefault(p => p.Name == name) : null;
            return stored?.Info ?? type.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        }
    }

    internal sealed class StoredProperty
    {
        public StoredProperty(PropertyInfo info, FieldInfo field)
        {
            Info = info;
            Field = field;
            Name = info.GetCustomAttribute<MapToAttribute>()?.Mapping ?? info.Name;
            var type = field.FieldType;
            ItemType = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IList<>) ? type.GetGenericArguments()[0] : null;
            IsLink = typeof(RealmObject).IsAssignableFrom(ItemType ?? type);
        }

        public PropertyInfo Info { get; }

        public FieldInfo Field { get; }

        /// <summary>Stored name: the [MapTo] mapping or the property name.</summary>
        public string Name { get; }

        /// <summary>T of an IList&lt;T&gt; property, else null.</summary>
        public Type ItemType { get; }

        /// <summary>Refers to other stored objects (a single one or a list of them).</summary>
        public bool IsLink { get; }

        public object Get(object target) => Field.GetValue(target);

        public void Set(object target, object value) => Field.SetValue(target, value);

        public IList NewList() => (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(ItemType));
    }
}
