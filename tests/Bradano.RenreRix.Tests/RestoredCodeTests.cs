/*
 * Tests playlist view model commands inside the test process. NewPlaylistAsync creates a uniquely
 * named playlist in userdata and builds its view model on the UI thread. It then imports one
 * generated MP4 for each title and waits until the titles are listed in that order. The test class
 * implements IGatekeeperClient so that Gatekeeper() can switch the offline lock on and off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Bradano.Meps.RenreRix.Userdata;
using Bradano.Meps.XPlat.Core.Gatekeeper;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Playlists;
using Bradano.RenreRix.App.ViewModels.Playlists;
using Bradano.RenreRix.Services.UserData;
using Xunit;

namespace Bradano.RenreRix.Tests
{
    /// <summary>
    /// Offline mode is the app's one setting: these tests turn it on, so they run alone.
    /// </summary>
    [CollectionDefinition(nameof(RestoredCodeTests), DisableParallelization = true)]
    public class RestoredCodeTestsCollection
    {
    }

    /// <summary>
    /// The playlist screen's jobs that came back with the first commit's page code: Play all behind
    /// the offline gate, and the add-or-replace choice of Add to playlist.
    /// </summary>
    [Collection(nameof(RestoredCodeTests))]
    public class RestoredCodeTests : IGatekeeperClient
    {
        /// <summary>
        /// Bounds each awaited step at 30 seconds.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

        [Fact]
        public async Task PlayAllInOfflineModeAsksFirstAndReadiesThePlayerOnlyWhenLetThrough()
        {
            AppLayer.Start();
            var playlist = await NewPlaylistAsync("Morning", "Evening");
            // The handler's closure reads answer on each prompt, so changing it between calls
            // changes the reply to the next prompt.
            var answer = PromptOption.Cancel;
            var asked = new List<PromptDialog>();
            playlist.Prompt.RegisterHandler(interaction =>
            {
                asked.Add(interaction.Input);
                interaction.SetOutput(answer);
            });

            // The lock is cleared in finally, so a failed assertion does not leave offline mode
            // on.
            this.Gatekeeper().SetLock("offline_mode_gate_locked", true);
            try
            {
                await playlist.InvokeCommandWithGate(playlist.PlayAll, playlist.OfflineModeGate).WaitAsync(Wait);
                // Answered Cancel, the gate never runs PlayAll, so no player is waiting.
                Assert.Null(await playlist.TakePendingPlayerAsync());

                answer = PromptOption.JustOnce;
                await playlist.InvokeCommandWithGate(playlist.PlayAll, playlist.OfflineModeGate).WaitAsync(Wait);
                // JustOnce lets PlayAll through, and its player is waiting to be taken.
                var player = (await playlist.TakePendingPlayerAsync().WaitAsync(Wait)).Player;
                await AppLayerTests.Until(() => player.CurrentItem?.Title == "Morning");
                Assert.Equal(new[] { PromptDialog.OfflineMode, PromptDialog.OfflineMode }, asked);
                // Taken once: the page opens it once.
                Assert.Null(await playlist.TakePendingPlayerAsync());
            }
            finally
            {
                this.Gatekeeper().SetLock("offline_mode_gate_locked", false);
            }

            // Out of offline mode nothing is asked.
            await playlist.InvokeCommandWithGate(playlist.PlayAll, playlist.OfflineModeGate).WaitAsync(Wait);
            Assert.NotNull(await playlist.TakePendingPlayerAsync().WaitAsync(Wait));
            // Still two prompts: the gate was open, so the third run was not asked.
            Assert.Equal(2, asked.Count);
        }

        [Fact]
        public async Task AddKeepsThePlaylistsItemsAndReplacePutsTheFirstNewItemInTheirPlace()
        {
            AppLayer.Start();
            var playlist = await NewPlaylistAsync("Old");

            // Add mode makes the next import go after the existing items.
            await playlist.AddToPlaylistCommand.Execute().ToTask().WaitAsync(Wait);
            await ImportAsync(playlist, "Added");
            await AppLayerTests.Until(() => Titles(playlist).SequenceEqual(new[] { "Old", "Added" }));

            // In replace mode the first import takes the place of every existing item, and the
            // second import follows it.
            await playlist.ReplaceAllCommand.Execute().ToTask().WaitAsync(Wait);
            await ImportAsync(playlist, "New");
            await ImportAsync(playlist, "Newer");
            await AppLayerTests.Until(() => Titles(playlist).SequenceEqual(new[] { "New", "Newer" }));
        }

        /// <summary>
        /// Rows still importing are left out, so only finished titles are compared.
        /// </summary>
        private static IEnumerable<string> Titles(IPlaylistViewModel playlist) =>
            // A copy: the main thread changes the list while the test reads it (a copy taken during
            // an insert can hold an empty slot; Until reads again).
            playlist.ChildViewModels.ToArray().Where(item => item is { IsPendingImport: false }).Select(item => item.Title).ToList();

        private static async Task<IPlaylistViewModel> NewPlaylistAsync(params string[] titles)
        {
            var userdata = await AppServices.Get<IUserdataProvider>().Userdata.FirstAsync();
            // The random suffix keeps playlists from other runs apart.
            var made = await userdata.PlaylistCollection.CreatePlaylistAsync("Restored " + Guid.NewGuid().ToString("N").Substring(0, 6));
            var playlist = await AppLayerTests.OnUiThread(async () =>
            {
                var shown = await AppServices.Get<IPlaylistViewModelGenerator>().CreatePlaylistViewModelAsync(made);
                await shown.TryLoadingAsync().WaitAsync(Wait);
                return shown;
            });
            foreach (var title in titles)
            {
                await ImportAsync(playlist, title);
            }

            await AppLayerTests.Until(() => Titles(playlist).SequenceEqual(titles));
            return playlist;
        }

        private static async Task ImportAsync(IPlaylistViewModel playlist, string title)
        {
            // A fresh folder for each import keeps files of the same title from colliding.
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "restored-" + Guid.NewGuid().ToString("N"))).FullName;
            var path = Path.Combine(folder, title + ".mp4");
            // The title is written into the MP4 and also passed to the import, so the row shows
            // that title.
            File.WriteAllBytes(path, MediaMetadataTests.Mp4("mp42", 1000, 4000, 320, 240, title));
            Assert.True(await AppLayerTests.OnUiThread(() => playlist.ImportItem
                .Execute(new PlaylistItemImport(() => Task.FromResult<Stream>(File.OpenRead(path)), path, title + ".mp4", title))
                .ToTask().WaitAsync(Wait)));
        }
    }
}
