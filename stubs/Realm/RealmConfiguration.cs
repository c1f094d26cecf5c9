// Stand-in for the Realm .NET RealmConfiguration (package Realm), written from this app's callers.
using System;
using System.IO;

namespace Realms
{
    public class RealmConfiguration
    {
        /// <summary>A relative path (or none: "default.realm") is taken from the Personal folder.</summary>
        public RealmConfiguration(string optionalPath = null)
        {
            DatabasePath = Path.GetFullPath(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Personal), optionalPath ?? "default.realm"));
        }

        public string DatabasePath { get; }

        /// <summary>When the stored classes no longer match the file, delete it instead of failing.</summary>
        public bool ShouldDeleteIfMigrationNeeded { get; set; }

        /// <summary>Asked once per process with (file bytes, used bytes); true rewrites the file.</summary>
        public Func<ulong, ulong, bool> ShouldCompactOnLaunch { get; set; }
    }
}
