using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.RenreRix.Catalog;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Player;
using Bradano.RenreRix.App.Player.Markers;
using Bradano.RenreRix.App.Services.Gatekeeper;
using Bradano.RenreRix.App.Services.PubMedia;
using Bradano.RenreRix.App.ViewModels.Interaction;
using Bradano.RenreRix.App.ViewModels.Navigation;
using Bradano.RenreRix.App.ViewModels.Player;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Services.Catalog;
using Xunit;
using static Bradano.RenreRix.Tests.AppLayerTests;
using PublicationKey = Bradano.RenreRix.Meps.JWPub.PublicationKey;

namespace Bradano.RenreRix.Tests
{
    /// <summary>
    /// A publication video's marker shows its references, and a shown reference opens its video or publication
    /// from the player.
    /// </summary>
    [Collection("Network")]
    public class MarkerNavigationTests : IDisposable
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

        public MarkerNavigationTests() => Android.App.AndroidDevice.HostMap["app.cdn.example"] = Server.Value;

        public void Dispose() => Android.App.AndroidDevice.HostMap.TryRemove("app.cdn.example", out _);

        [Fact]
        public async Task AMarkersShownReferencesOpenTheLinkedLessonsVideoAndTheReferencedPublication()
        {
            AppLayer.Start();
            await InstallAsync(AddJwpub("mkr", 420, 2, 0, "INSERT INTO Document VALUES (1, 1102079001, 420, 13, 'Other', 'Other', NULL, NULL);"), new PublicationKey(420, "mkr", 0));
            var book = AddJwpub("mkn", 420, 2, 0,
                "INSERT INTO Document VALUES (1, 1102078001, 420, 13, 'Lesson 1', 'Lesson 1', NULL, NULL), (2, 1102078002, 420, 13, 'Lesson 2', 'Lesson 2', NULL, NULL);" +
                "INSERT INTO Multimedia (MultimediaId, MajorType, CategoryType, FilePath, Label, KeySymbol, Track, MepsDocumentId, MepsLanguageIndex) VALUES (1, 2, 2, 'mkn_ASL_01.mp4', 'Lesson 1', 'mkn', 1, 1102078001, 420), (2, 2, 2, 'mkn_ASL_02.mp4', 'Lesson 2', 'mkn', 2, 1102078002, 420);" +
                "INSERT INTO DocumentMultimedia VALUES (1, 1, NULL, NULL), (2, 2, NULL, NULL);" +
                "INSERT INTO VideoMarker (VideoMarkerId, MultimediaId, Label, StartTimeTicks, DurationTicks) VALUES (1, 1, 'Paragraph 1', 0, 20000000);" +
                "INSERT INTO VideoMarkerLocation VALUES (1, 1, 1, NULL);" +
                "INSERT INTO InternalLink VALUES (1, 'Lesson 2', 1102078002, NULL, NULL); INSERT INTO DocumentInternalLink VALUES (1, 1, 1, NULL);" +
                "INSERT INTO RefPublication VALUES (1, 'mkr', 'mkr', 420, 0, 'Book', NULL); INSERT INTO Extract VALUES (1, 1, 'Other', 1102079001, NULL, NULL); INSERT INTO DocumentExtract VALUES (1, 1, 1, NULL);");
            AddVideo("media/Books/mkn_ASL_01_r240P.mp4", "Lesson 1", 3, 240);
            AddVideo("media/Books/mkn_ASL_02_r240P.mp4", "Lesson 2", 3, 240);
            await InstallAsync(book, new PublicationKey(420, "mkn", 0));
            await (await AppServices.Get<ICatalogClient>().CurrentCatalog.FirstAsync()).Update().ToTask().WaitAsync(Wait);
            var interactions = new DialogInteractionViewModel();
            interactions.Prompt.RegisterHandler(prompt => prompt.SetOutput(PromptOption.JustOnce));

            // Lesson 1's video streamed, as its publication's video item plays it.
            var publication = await AppServices.Get<IPublicationCollection>().OpenPublicationAsync(new PublicationKey(420, "mkn", 0));
            var document = publication.GetDocument(new MepsDocumentId(1102078001));
            var multimedia = publication.FindMultimediaForDocument(document);
            var guard = AppServices.Get<IConditionalExecutorProvider>().CreateStreamSettingsOptionGuard(interactions).Guard;
            var files = await AppServices.Get<IPubMediaLibraryQueries>().Query(multimedia, interactions, guard).WaitAsync(Wait);
            var player = await AppServices.Get<IPlayerViewModelGenerator>().FromInstalledPublication(files, publication, multimedia, document, interactions).WaitAsync(Wait);

            var marker = player.CurrentItem.ChildViewModels.Single();
            await Until(() => marker.HasReferences);
            await marker.ToggleShowReferences.Execute().ToTask().WaitAsync(Wait);
            await Until(() => player.CurrentItem.ChildViewModels.Count == 3);
            var references = player.CurrentItem.ChildViewModels.Where(shown => shown.IsReference).ToList();

            var video = player.NavigateToReference.FirstAsync().ToTask();
            await references.Single(reference => reference.ReferenceType == MediaReferenceType.Link).GoToMarker.Execute().ToTask().WaitAsync(Wait);
            Assert.Contains("Lesson 2", (await video.WaitAsync(Wait)).CurrentItem.Title);

            var opened = player.NavigateToPublication.FirstAsync().ToTask();
            await references.Single(reference => reference.ReferenceType == MediaReferenceType.CrossReference).GoToMarker.Execute().ToTask().WaitAsync(Wait);
            Assert.NotNull(await opened.WaitAsync(Wait));

            // Put in a playlist and played from it, the lesson's item becomes current before it loads; its
            // marker's references open the linked lesson's video all the same.
            var selector = player.SelectPlaylistRequested.FirstAsync().ToTask();
            await player.ShowAddToPlaylistAsync().WaitAsync(Wait);
            if (player.IsInSelectionMode)
                player.SelectionAcceptCommand.Execute(null);
            var create = await (await selector.WaitAsync(Wait)).CreateNewPlaylistCommand.Execute().ToTask().WaitAsync(Wait);
            create.PlaylistName = "Lesson " + Guid.NewGuid().ToString("N").Substring(0, 6);
            await create.CreateCommand.Execute().ToTask().WaitAsync(Wait);
            var root = AppServices.Get<IRootNavigationViewModelGenerator>().CreatePlaylistsRoot();
            await Until(() => { root.TryLoadingAsync().Wait(); return root.ChildViewModels.Any(item => item.Title == create.PlaylistName); });
            var launch = root.ChildViewModels.Single(item => item.Title == create.PlaylistName);
            var navigated = launch.NavigateTo.FirstAsync().ToTask();
            await launch.SelectCommand.Execute().ToTask().WaitAsync(Wait);
            var playlist = await navigated.WaitAsync(Wait);
            await playlist.TryLoadingAsync().WaitAsync(Wait);
            await Until(() => playlist.ChildViewModels.Count == 1);
            var play = playlist.PlayItem.FirstAsync().ToTask();
            await playlist.PlayPlaylist.Execute(false).ToTask().WaitAsync(Wait);
            var played = (await play.WaitAsync(Wait)).Player;
            await Until(() => played.CurrentItem is { HasLoaded: true } item && item.ChildViewModels.Any(shown => shown.HasReferences));
            await played.CurrentItem.ChildViewModels.First(shown => shown.HasReferences).ToggleShowReferences.Execute().ToTask().WaitAsync(Wait);
            await Until(() => played.CurrentItem.ChildViewModels.Any(shown => shown.ReferenceType == MediaReferenceType.Link));
            var fromPlaylist = played.NavigateToReference.FirstAsync().ToTask();
            await played.CurrentItem.ChildViewModels.Single(shown => shown.ReferenceType == MediaReferenceType.Link).GoToMarker.Execute().ToTask().WaitAsync(Wait);
            Assert.Contains("Lesson 2", (await fromPlaylist.WaitAsync(Wait)).CurrentItem.Title);
            ((IDisposable)playlist).Dispose();
            await playlist.DeletePlaylistAsync().WaitAsync(Wait);
        }
    }
}
