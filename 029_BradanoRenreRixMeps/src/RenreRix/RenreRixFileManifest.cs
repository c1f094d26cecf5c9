using System;

namespace Bradano.RenreRix.Meps.RenreRix
{
    public enum RenreRixFileType
    {
        UserData
    }

    /// <summary>
    /// The manifest.json entry of a backup file the app writes: what the file holds and, for user
    /// data, the database it was made from.
    /// </summary>
    public sealed class RenreRixFileManifest
    {
        public string Name { get; set; }
        public DateTimeOffset CreationDate { get; set; }
        public int Version { get; set; }
        public RenreRixFileType Type { get; set; }
        public UserDataBackupDetails UserDataBackup { get; set; }

        public sealed class UserDataBackupDetails
        {
            public DateTimeOffset LastModifiedDate { get; set; }
            public string DeviceName { get; set; }
            public string DatabaseName { get; set; }
            public string Hash { get; set; }
            public int SchemaVersion { get; set; }
        }
    }
}
