// Stand-in for the Realm .NET model attributes (package Realm), written from this app's callers.
using System;

namespace Realms
{
    /// <summary>Marks the property whose value identifies the object for Find and upserts.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class PrimaryKeyAttribute : Attribute
    {
    }

    /// <summary>Stores the property under another name; queries use that name.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Class)]
    public sealed class MapToAttribute : Attribute
    {
        public MapToAttribute(string mapping)
        {
            Mapping = mapping;
        }

        public string Mapping { get; }
    }

    /// <summary>Keeps an auto-property out of the stored object.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class IgnoredAttribute : Attribute
    {
    }

    /// <summary>Linker hint; has no effect here.</summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class PreserveAttribute : Attribute
    {
        public bool AllMembers;

        public bool Conditional;
    }
}
