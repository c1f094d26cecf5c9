/*
 * Drives the Bible root view model against publications and videos served under a host that each
 * test instance maps to the test server. The constructor maps that host and Dispose removes it.
 * xUnit makes a fresh instance for every test, so the mapping lasts for one test only. Each test
 * first adds content and refreshes the current catalog. It then builds a Bible root through a
 * generator over FreshStart, a service locator whose Bible service keeps its settings in memory
 * and starts with no current Bible. The last test installs a book with lesson videos and checks
 * that a finder link for one of its documents plays that lesson's video.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Bradano.Meps.RenreRix.Catalog;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Navigation;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.App.ViewModels.Interaction;
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Services.Library;
using Bradano.RenreRix.App.ViewModels.Navigation;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Services.Catalog;
using Bradano.RenreRix.Services.Meps.JWPub;
using CommonServiceLocator;
using Plugin.Settings.Abstractions;
using Xunit;
using static Bradano.RenreRix.Tests.AppLayerTests;
using PublicationKey = Bradano.RenreRix.Meps.JWPub.PublicationKey;

namespace Bradano.RenreRix.Tests
{
    /// <summary>
    /// Getting a Bible and keeping it current, through the Bible root as its generator makes it.
    /// </summary>
    [Collection("Network")]
    public class BibleJobsTests : IDisposable
    {
        /// <summary>
        /// Timeout for each awaited command, update or load.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

        public BibleJobsTests() => Android.App.AndroidDevice.HostMap["app.cdn.example"] = Server.Value;

        public void Dispose() => Android.App.AndroidDevice.HostMap.TryRemove("app.cdn.example", out _);

        [Fact]
        public async Task WithNoBibleCurrentTheSelectorOffersTheCatalogsBiblesAndTheOnePickedIsDownloadedMadeCurrentAndListsItsBooks()
        {
            AppLayer.Start();
            AddJwpub("nwtf", 420, 1, 0, "INSERT INTO Document VALUES (1, 1001061019, 420, 1, 'Psalms', NULL, NULL, NULL); INSERT INTO BibleBook VALUES (19, 1);");
            // The catalog is updated after the publication is added, so the selector can offer it.
            await (await AppServices.Get<ICatalogClient>().CurrentCatalog.FirstAsync()).Update().ToTask().WaitAsync(Wait);
            // FreshStart holds empty settings, so this root has no current Bible and loads no
            // sections.
            var bible = new RootNavigationViewModelGenerator(new FreshStart()).CreateBibleRoot();
            await bible.TryLoadingAsync().WaitAsync(Wait);
            Assert.Empty(bible.ChildViewModels);

            // Executing the command yields the language selector view model that the assertions
            // inspect.
            var selector = await bible.ShowLanguageSelectorCommand.Execute().ToTask().WaitAsync(Wait);
            // Nothing is preselected because no Bible is current yet.
            Assert.Null(selector.Languages.SelectedChild);
            var pick = selector.Languages.ChildViewModels.Single(language => language.Publication.Title == "Title nwtf");
            // The picked edition starts out not installed. Selecting it must download it before
            // the title and books can appear.
            Assert.Equal(LibraryItemVisualState.NotInstalled, pick.Publication.VisualState);
            await selector.Languages.SelectCommand.Execute(pick).ToTask().WaitAsync(Wait);

            // Polls until the root takes the edition's title and lists book 19, which comes from
            // the BibleBook row added with the publication.
            await Until(() => bible.Title == "Title nwtf" && bible.ChildViewModels.SelectMany(section => section.ChildViewModels).Any(book => book.BookNumber == 19));
            Assert.Equal(LibraryItemVisualState.Installed, pick.Publication.VisualState);
        }

        [Fact]
        public async Task ANewerCopyOfTheCurrentBibleInstallsOnceTheUserAgreesAndReportsItsProgress()
        {
            AppLayer.Start();
            // Both copies of the edition are built from these same rows.
            const string inserts = "INSERT INTO Document VALUES (1, 1001061019, 420, 1, 'Psalms', NULL, NULL, NULL); INSERT INTO BibleBook VALUES (19, 1);";
            AddJwpub("nwtu", 420, 1, 0, inserts);
            var catalog = await AppServices.Get<ICatalogClient>().CurrentCatalog.FirstAsync();
            await catalog.Update().ToTask().WaitAsync(Wait);
            // One FreshStart is shared by both roots. Its single Bible service and in-memory
            // settings carry the current Bible chosen through the first root over to the second.
            var start = new FreshStart();
            var first = new RootNavigationViewModelGenerator(start).CreateBibleRoot();
            await first.TryLoadingAsync().WaitAsync(Wait);
            var editions = (await first.ShowLanguageSelectorCommand.Execute().ToTask().WaitAsync(Wait)).Languages;
            await editions.SelectCommand.Execute(editions.ChildViewModels.Single(edition => edition.Publication.Title == "Title nwtu")).ToTask().WaitAsync(Wait);
            await Until(() => first.Title == "Title nwtu");
            // Waits just over a second before adding the same edition again, so the second copy is
            // not made within the same second as the installed one.
            await Task.Delay(1100);
            AddJwpub("nwtu", 420, 1, 0, inserts);
            await catalog.Update().ToTask().WaitAsync(Wait);
            var bible = new RootNavigationViewModelGenerator(start).CreateBibleRoot();
            // A new root over the same services must report the refreshed edition as a pending
            // update.
            Assert.True(await bible.HasPendingUpdate.FirstAsync().ToTask().WaitAsync(Wait));

            // Answers Yes to the update prompt raised while loading, so the install goes ahead
            // without a user.
            bible.Prompt.RegisterHandler(prompt => prompt.SetOutput(PromptOption.Yes));
            // Subscribed before loading starts, so the first progress value is not missed.
            var progress = bible.BibleUpdateProgress.FirstAsync().ToTask();
            await bible.TryLoadingAsync().WaitAsync(Wait);
            var update = await progress.WaitAsync(Wait);
            // The progress object is polled until Complete. Only then must the pending update flag
            // drop to false.
            await Until(() => update.Complete);
            Assert.False(await bible.HasPendingUpdate.FirstAsync().ToTask().WaitAsync(Wait));
        }

        [Fact]
        public async Task ADocumentLinkToALessonOfAnInstalledBookPlaysTheVideoThatItsPublicationNames()
        {
            AppLayer.Start();
            // A book in language 420 with two lesson documents, each linked to its own video file.
            var book = AddJwpub("lfd", 420, 2, 0,
                "INSERT INTO Document VALUES (1, 1102077001, 420, 13, 'Lesson 1', 'Lesson 1', NULL, NULL), (2, 1102077002, 420, 13, 'Lesson 2', 'Lesson 2', NULL, NULL);" +
                "INSERT INTO Multimedia (MultimediaId, MajorType, CategoryType, FilePath, Label, KeySymbol, Track, MepsLanguageIndex) VALUES (1, 2, 2, 'lfd_ASL_01.mp4', 'Lesson 1', 'lfd', 1, 420), (2, 2, 2, 'lfd_ASL_02.mp4', 'Lesson 2', 'lfd', 2, 420);" +
                "INSERT INTO DocumentMultimedia VALUES (1, 1, NULL, NULL), (2, 2, NULL, NULL);");
            // The videos are published under the paths, titles and 240 resolution that the book's
            // multimedia entries point to.
            AddVideo("media/Books/lfd_ASL_01_r240P.mp4", "Lesson 1", 3, 240);
            AddVideo("media/Books/lfd_ASL_02_r240P.mp4", "Lesson 2", 3, 240);
            await InstallAsync(book, new PublicationKey(420, "lfd", 0));
            var interactions = new DialogInteractionViewModel();
            var informed = new List<InformDialog>();
            // Every inform dialog is recorded and acknowledged. The final Assert.Empty shows the
            // link plays without informing the user of anything. Prompts are answered with
            // JustOnce.
            interactions.Inform.RegisterHandler(inform => { informed.Add(inform.Input); inform.SetOutput(Unit.Default); });
            interactions.Prompt.RegisterHandler(prompt => prompt.SetOutput(PromptOption.JustOnce));

            // The docid in the link matches the second Document row, so the request should resolve
            // to the "Lesson 2" video.
            var request = await new FinderLinkHandler().TryHandleFinderLink(new Uri("https://www.publisher.example/finder?wtlocale=ASL&docid=1102077002")).WaitAsync(Wait);
            // Subscribed before Load so the play request raised during loading is caught.
            var played = request.PlayVideo.FirstAsync().ToTask();
            Assert.True(await request.Load(interactions).WaitAsync(Wait));

            // The played item's title is the streaming label resource with its {title} placeholder
            // replaced by the lesson label.
            Assert.Equal(AppResources.label_streaming_media.Replace("{title}", "Lesson 2"), (await played.WaitAsync(Wait)).CurrentItem.Title);
            Assert.Empty(informed);
        }

        /// <summary>
        /// The app's services as a first start finds them: a Bible service of its own whose settings hold no
        /// current Bible, and language selectors made on it.
        /// </summary>
        private sealed class FreshStart : ServiceLocatorImplBase
        {
            /// <summary>
            /// A Bible service of this locator's own over the app's publication collection, with
            /// in-memory settings in place of stored ones.
            /// </summary>
            private readonly IBibleService _bible = new BibleService(AppServices.Get<IPublicationCollection>(), new Settings());

            /// <summary>
            /// Overrides only two services and sends every other request to the current global
            /// locator. The language selector generator is given this locator, so the selectors it
            /// makes reach the same Bible service.
            /// </summary>
            protected override object DoGetInstance(Type serviceType, string key) =>
                serviceType == typeof(IBibleService) ? _bible
                : serviceType == typeof(ILanguageSelectorGenerator) ? new LanguageSelectorGenerator(this)
                : ServiceLocator.Current.GetInstance(serviceType, key);

            /// <summary>
            /// Lists of services are always taken from the global locator.
            /// </summary>
            protected override IEnumerable<object> DoGetAllInstances(Type serviceType) => ServiceLocator.Current.GetAllInstances(serviceType);
        }

        /// <summary>
        /// ISettings kept in a dictionary that lives only as long as its owner.
        /// </summary>
        private sealed class Settings : ISettings
        {
            private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

            /// <summary>
            /// A stored value is unboxed to the requested type. A key written as int and read
            /// through the long overload throws InvalidCastException instead of returning the
            /// default.
            /// </summary>
            private T Get<T>(string key, T defaultValue) => _values.TryGetValue(key, out var value) ? (T)value : defaultValue;

            public bool GetValueOrDefault(string key, bool defaultValue) => Get(key, defaultValue);
            public int GetValueOrDefault(string key, int defaultValue) => Get(key, defaultValue);
            public long GetValueOrDefault(string key, long defaultValue) => Get(key, defaultValue);
            public double GetValueOrDefault(string key, double defaultValue) => Get(key, defaultValue);
            public string GetValueOrDefault(string key, string defaultValue) => Get(key, defaultValue);
            public DateTime GetValueOrDefault(string key, DateTime defaultValue) => Get(key, defaultValue);
            public void AddOrUpdateValue(string key, bool value) => _values[key] = value;
            public void AddOrUpdateValue(string key, int value) => _values[key] = value;
            public void AddOrUpdateValue(string key, long value) => _values[key] = value;
            public void AddOrUpdateValue(string key, double value) => _values[key] = value;
            public void AddOrUpdateValue(string key, string value) => _values[key] = value;
            public void AddOrUpdateValue(string key, DateTime value) => _values[key] = value;
            public bool Contains(string key) => _values.ContainsKey(key);
            public void Remove(string key) => _values.Remove(key);
        }
    }
}
