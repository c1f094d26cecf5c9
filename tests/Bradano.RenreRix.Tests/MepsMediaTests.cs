/*
 * Covers the media collection, the popularity contest and the service registrar on a temp data
 * folder that holds a copy of the bundled MEPS unit. Tests register a media key with its metadata
 * and a file, then read cards back by key, by publication and by source, and unregister them. One
 * test checks out-of-date detection against a LocalServer serving publication media JSON.
 * MakeFileAsync writes a three-byte file under a Media folder and wraps it as an IFile through the
 * platform file storage. The registrar test uses Splat's process-wide Locator, which is why the
 * class shares a collection with the other tests that register services there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Splat;
using Bradano.Meps.PubMedia;
using Bradano.Meps.PubMedia.Metadata;
using Bradano.Meps.PubMedia.Query;
using Bradano.Meps.XPlat.IO;
using Bradano.Meps.XPlat.Sqlite;
using Bradano.RenreRix.IO;
using Bradano.RenreRix.Meps;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Metrics;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Meps.JWMedia;
using Xunit;
using UnitData = Bradano.Meps.MepsUnit.MepsUnit;
using AppMepsUnit = Bradano.RenreRix.Meps.Unit.MepsUnit;

namespace Bradano.RenreRix.Tests
{
    // With the other tests that register the app's services in the one locator.
    [Collection("Network")]
    public class MepsMediaTests
    {
        /// <summary>
        /// A new temp folder for each test instance, so each collection starts empty.
        /// </summary>
        private readonly string _data = Directory.CreateTempSubdirectory().FullName;
        private readonly IFileStorage _storage = Bradano.Meps.XPlat.IO.FileStorage.Create();
        private readonly IMepsUnit _mepsUnit;

        public MepsMediaTests()
        {
            var unitPath = Path.Combine(_data, "mepsunit.db");
            File.Copy(Path.Combine(AppContext.BaseDirectory, "MepsUnit", "mepsunit.db"), unitPath);
            // As in the publication tests: the unit data and a read-only connection are opened on
            // the copied file, blocking because a constructor cannot await.
            _mepsUnit = new AppMepsUnit(UnitData.FromSqliteDbAsync(unitPath).Result, SqliteDbManager.Current.GetReadonlyAsync(unitPath).Result);
        }

        [Fact]
        public async Task InstallsAMediaFileAndFindsItsCardByKeyAndByDocument()
        {
            // Each test builds its own collection on its own folder.
            var collection = new MediaCollection(_data, _mepsUnit, _storage);
            var file = await MakeFileAsync("lv_E_01_r720P.mp4");
            // The builder is passed to registration and later built for comparison with the card's
            // key.
            var key = new MediaKey.Builder { KeySymbol = "lv", MepsLanguage = 0, MepsDocumentId = 1102023001, Track = 1, MediaType = MediaType.Video };
            // Duration is given in seconds, so the card reports 90.5 s as a TimeSpan.
            await collection.RegisterMediaAsync(key, new VideoMetadata { Title = "Love", Duration = 90.5, FileSize = 3, FrameHeight = 720, Checksum = "c1", Source = MediaSource.JWOrg }, file);

            // By key: the key's text, as an installation request carries it, parsed back.
            Assert.True(MediaKey.TryParse(key.ToString(), out var parsed));
            // A card registered with VideoMetadata comes back as an IVideoCard.
            var card = Assert.IsAssignableFrom<IVideoCard>(await collection.GetMediaCardAsync(parsed));
            Assert.Equal((file.Path, "Love", TimeSpan.FromSeconds(90.5), 720, "c1", MediaSource.JWOrg),
                (card.FilePath, card.Title, card.Duration, card.FrameHeight, card.Checksum, card.Source));

            // By document: among the publication's video cards, as a publication's contents page looks.
            var byDocument = Assert.Single(await collection.GetMediaCardsAsync<IVideoCard>(new PublicationKey(0, "lv")), video => video.MediaKey.MepsDocumentId == 1102023001);
            Assert.Equal(key.Build(), byDocument.MediaKey);
            Assert.True(await collection.CheckMediaExistsAsync(new PublicationKey(0, "lv")));
            // Exactly one card has the JWOrg source.
            Assert.Single(await collection.GetMediaCardsAsync(MediaSource.JWOrg));

            // Unregistering returns the file that was registered.
            Assert.Equal(file.Path, (await collection.TryUnregisterMediaAsync(key)).Path);
            Assert.Null(await collection.GetMediaCardAsync(key));
            Assert.False(await collection.CheckMediaExistsAsync(new PublicationKey(0, "lv")));
        }

        [Fact]
        public async Task ACardIsOutOfDateAgainstANewerCatalogEntry()
        {
            var collection = new MediaCollection(_data, _mepsUnit, _storage);
            // An audio key with no document id.
            var key = new MediaKey.Builder { KeySymbol = "sjj", MepsLanguage = 0, Track = 1, MediaType = MediaType.Audio };
            var card = await collection.RegisterMediaAsync(key, new AudioMetadata { Title = "Song 1", Checksum = "c1" }, await MakeFileAsync("sjj_E_001.mp3"));

            // The song's entry in the publication media links; its checksum changes with a new file.
            var checksum = "c2";
            // The handler reads checksum on each request, so changing the local changes the next
            // response.
            using var server = new LocalServer((context, n) => LocalServer.WriteAsync(context,
                ("{'files':{'E':{'MP3':[{'title':'Song 1','track':1,'mimetype':'audio/mpeg','file':{'url':'/sjj_E_001.mp3','checksum':'" + checksum + "'}}]}}}").Replace('\'', '"')));
            var client = PubMediaClient.Create(new HttpClient(), () => server.BaseUri.GetLeftPart(UriPartial.Authority));
            // Queries the audio files for publication sjj in E; Payload is keyed by file format.
            async Task<IEnumerable<IMediaFile>> EntriesAsync() =>
                (await client.QueryBuilder.BuildForPublication("sjj", "E", "E", null, FileFormat.Audio).GetMediaFilesAsync()).Payload[FileFormat.Audio];

            // The served checksum c2 differs from the card's c1, so the card is out of date.
            Assert.True(card.IsOutOfDate(await EntriesAsync()));
            checksum = "c1";
            Assert.False(card.IsOutOfDate(await EntriesAsync()));
            // With no catalog entries at all the card is not out of date.
            Assert.False(card.IsOutOfDate(Enumerable.Empty<IMediaFile>()));
        }

        [Fact]
        public async Task RecordedUsesRankTheMostUsedFirst()
        {
            // Use counts are stored in the test's data folder.
            var contest = new PopularityContest(_data);
            var song = new MediaKey.Builder { KeySymbol = "sjjm", MepsLanguage = 0, Track = 3, MediaType = MediaType.Video }.Build();
            var book = new PublicationKey(0, "lv");
            // A video key with a document id and no symbol.
            var video = new MediaKey.Builder { MepsLanguage = 0, MepsDocumentId = 502013244, MediaType = MediaType.Video }.Build();

            // The song is used twice, and the book and the video once each, the video after the
            // book.
            await contest.RecordNavigationAsync(song);
            await contest.RecordNavigationAsync(book);
            await contest.RecordNavigationAsync(song);
            await contest.RecordNavigationAsync(video);

            // Equal counts: the one used last ranks first.
            var ranked = await contest.GetMostPopularItemsAsync(PopularitySort.Cardinal);
            // The song ranks 1 with two uses; of the two used once, the video was used last and
            // ranks 2, ahead of the book at 3.
            Assert.Equal(new[] { (song.ToString(), 1), (video.ToString(), 2), (book.ToString(), 3) }, ranked.Select(item => (item.ItemKey, item.Rank)));
        }

        [Fact]
        public async Task TheRegistrarWiresTheLayersServicesAsTheAppStarts()
        {
            // As AppDependencies.Initialize: the Meps registrar runs before the services registrar
            // registers the MEPS unit; the platform registers the file storage.
            DependencyRegistrar.Register(Locator.CurrentMutable);
            // The MEPS unit and the file storage are registered after the registrar has run.
            Locator.CurrentMutable.RegisterConstant(_mepsUnit, typeof(IMepsUnit));
            Locator.CurrentMutable.RegisterConstant(_storage, typeof(IFileStorage));
            // The app's data folder must exist before the media collection creates its database
            // there.
            Directory.CreateDirectory(RenviniaFileStorage.DataFolderPath);

            var media = Locator.Current.GetService<IMediaCollection>();
            // The same instance both times, so the collection is registered as a single shared
            // object.
            Assert.Same(media, Locator.Current.GetService<IMediaCollection>());
            var key = new MediaKey.Builder { KeySymbol = "sjjm", MepsLanguage = 420, Track = 3, MediaType = MediaType.Video };
            // Registered under language 420 with the Mediator source; the sign-language query at
            // the end must list it.
            await media.RegisterMediaAsync(key, new VideoMetadata { Title = "Song 3", Source = MediaSource.Mediator }, await MakeFileAsync("sjjm_ASL_003_r480P.mp4"));
            await Locator.Current.GetService<IPopularityContest>().RecordNavigationAsync(key);

            Assert.IsType<PublicationCollection>(Locator.Current.GetService<IPublicationCollection>());
            // The collection's database is in the app's data folder, not in the test's own folder.
            Assert.True(File.Exists(Path.Combine(RenviniaFileStorage.DataFolderPath, "media_collections.db")));
            Assert.Equal(key.ToString(), (await Locator.Current.GetService<IPopularityContest>().GetMostPopularItemsAsync(PopularitySort.Cardinal)).First().ItemKey);
            // The data folder is the app's, shared with the other tests that register media.
            Assert.Contains("Song 3", (await media.GetSignLanguageCards()).Select(card => card.Title));
        }

        [Fact]
        public async Task KeysTellAudioFromVideoAndKeepSymbolsWithUnderscores()
        {
            var collection = new MediaCollection(_data, _mepsUnit, _storage);
            // An audio Bible-chapter key with book 19 and track 23.
            var chapter = new MediaKey.Builder { KeySymbol = "nwt", MepsLanguage = 0, BookNumber = 19, Track = 23, MediaType = MediaType.Audio };
            await collection.RegisterMediaAsync(chapter, new AudioMetadata { Title = "Psalm 23" }, await MakeFileAsync("nwt_19_Ps_E_023.mp3"));

            // Only the media type changes, so the lookups below show the type is part of the key:
            // the video key finds no card and removes nothing.
            chapter.MediaType = MediaType.Video;
            Assert.Null(await collection.GetMediaCardAsync(chapter));
            Assert.Null(await collection.TryUnregisterMediaAsync(chapter));
            Assert.Empty(await collection.GetMediaCardsAsync<IVideoCard>(new PublicationKey(0, "nwt")));
            Assert.Empty(await collection.GetSignLanguageCards());

            // A symbol with an underscore survives the round trip; an unset track parses as -1 and
            // an unset type as Undefined.
            Assert.True(MediaKey.TryParse(new MediaKey.Builder { KeySymbol = "mwb_x", MepsLanguage = 0, IssueTagNumber = 20240300 }.ToString(), out var parsed));
            Assert.Equal(("mwb_x", 20240300, -1, MediaType.Undefined), (parsed.KeySymbol, parsed.IssueTagNumber, parsed.Track, parsed.MediaType));
            // A key with only a document id parses with a null symbol.
            Assert.True(MediaKey.TryParse(new MediaKey.Builder { MepsDocumentId = 5 }.ToString(), out var noSymbol) && noSymbol.KeySymbol is null);
            Assert.False(MediaKey.TryParse("lv_0_0", out _));
            // Trailing pairs of zeros are dropped: 20240300 becomes 202403, 20240000 becomes 2024,
            // and 20240315 stays as it is.
            Assert.Equal(("202403", "2024", "20240315"), ("20240300".TrimSuperfluousZeros(), "20240000".TrimSuperfluousZeros(), "20240315".TrimSuperfluousZeros()));
        }

        private async Task<IFile> MakeFileAsync(string name)
        {
            // The Media subfolder is created if missing, and each file is written with three
            // bytes.
            var path = Path.Combine(Directory.CreateDirectory(Path.Combine(_data, "Media")).FullName, name);
            File.WriteAllBytes(path, new byte[] { 1, 2, 3 });
            return await _storage.GetFile(path);
        }
    }
}
