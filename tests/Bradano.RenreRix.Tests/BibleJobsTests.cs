using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Bradano.Meps.RenreRix.Catalog;
using Bradano.RenreRix.App.Interaction;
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
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

        public BibleJobsTests() => Android.App.AndroidDevice.HostMap["app.cdn.example"] = Server.Value;

        public void Dispose() => Android.App.AndroidDevice.HostMap.TryRemove("app.cdn.example", out _);

        [Fact]
        public async Task WithNoBibleCurrentTheSelectorOffersTheCatalogsBiblesAndTheOnePickedIsDownloadedMadeCurrentAndListsItsBooks()
        {
            AppLayer.Start();
            AddJwpub("nwtf", 420, 1, 0, "INSERT INTO Document VALUES (1, 1001061019, 420, 1, 'Psalms', NULL, NULL, NULL); INSERT INTO BibleBook VALUES (19, 1);");
            await (await AppServices.Get<ICatalogClient>().CurrentCatalog.FirstAsync()).Update().ToTask().WaitAsync(Wait);
            var bible = new RootNavigationViewModelGenerator(new FreshStart()).CreateBibleRoot();
            await bible.TryLoadingAsync().WaitAsync(Wait);
            Assert.Empty(bible.ChildViewModels);

            var selector = await bible.ShowLanguageSelectorCommand.Execute().ToTask().WaitAsync(Wait);
            Assert.Null(selector.Languages.SelectedChild);
            var pick = selector.Languages.ChildViewModels.Single(language => language.Publication.Title == "Title nwtf");
            Assert.Equal(LibraryItemVisualState.NotInstalled, pick.Publication.VisualState);
            await selector.Languages.SelectCommand.Execute(pick).ToTask().WaitAsync(Wait);

            await Until(() => bible.Title == "Title nwtf" && bible.ChildViewModels.SelectMany(section => section.ChildViewModels).Any(book => book.BookNumber == 19));
            Assert.Equal(LibraryItemVisualState.Installed, pick.Publication.VisualState);
        }

        /// <summary>
        /// The app's services as a first start finds them: a Bible service of its own whose settings hold no
        /// current Bible, and language selectors made on it.
        /// </summary>
        private sealed class FreshStart : ServiceLocatorImplBase
        {
            private readonly IBibleService _bible = new BibleService(AppServices.Get<IPublicationCollection>(), new Settings());

            protected override object DoGetInstance(Type serviceType, string key) =>
                serviceType == typeof(IBibleService) ? _bible
                : serviceType == typeof(ILanguageSelectorGenerator) ? new LanguageSelectorGenerator(this)
                : ServiceLocator.Current.GetInstance(serviceType, key);

            protected override IEnumerable<object> DoGetAllInstances(Type serviceType) => ServiceLocator.Current.GetAllInstances(serviceType);
        }

        private sealed class Settings : ISettings
        {
            private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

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
