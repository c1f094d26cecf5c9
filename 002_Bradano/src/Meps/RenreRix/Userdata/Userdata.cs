using System.IO;
using Bradano.Meps.RenreRix.Userdata.Import;
using Bradano.Meps.RenreRix.Userdata.Playlists;
using Bradano.Meps.RenreRix.Userdata.Schema;
using Bradano.Meps.RenreRix.Userdata.Schema.Migrations;
using Bradano.Meps.XPlat.Sqlite;

namespace Bradano.Meps.RenreRix.Userdata
{
    /// <summary>
    /// One user's data in a folder: the database userData.db, created or upgraded on first use,
    /// and the imported media and thumbnails beside it.
    /// </summary>
    public sealed class Userdata : IUserdata
    {
        internal const string DatabaseFileName = "userData.db";

        private Userdata(IPlaylistsManager playlists)
        {
            PlaylistCollection = playlists;
        }

        public IPlaylistsManager PlaylistCollection { get; }

        public static IUserdata Create(DirectoryInfo userdataDirectory)
        {
            var database = SqliteDbManager.Current.GetReadWriteAsync(
                Path.Combine(userdataDirectory.FullName, DatabaseFileName),
                new UserdataSchemaManagement(new PlaylistThumbnailHashComputer(userdataDirectory)));
            return new Userdata(new PlaylistManager(
                new PlaylistQueryProvider(database),
                new IndependentMediaImporter(userdataDirectory, database),
                userdataDirectory));
        }
    }
}
