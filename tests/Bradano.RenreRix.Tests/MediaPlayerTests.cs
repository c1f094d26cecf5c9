/*
 * Drives the media player, trimmer and thumbnail code through their Android renderers on a test
 * activity. Each test attaches a Forms element to a renderer with Show, acts on it on the main
 * thread through OnMain, and polls the renderer's view model or the element with Until. Videos are
 * ten-second MP4s written into a per-test temp folder, and images are JPEGs made from blank
 * bitmaps. The static constructor registers the renderers and points ReactiveUI's main-thread
 * scheduler at the device main thread for the whole process, which is why the class sits in its
 * own non-parallel collection. Dispose finishes the activity and deletes the folder.
 */
using System;
using System.Collections.Generic;
using Stopwatch = System.Diagnostics.Stopwatch;
using System.IO;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using Bradano.Meps.XPlat.Media;
using Bradano.Meps.XPlat.Media.Forms;
using Bradano.Meps.XPlat.Media.Models;
using Bradano.Meps.XPlat.Media.Utilities;
using ReactiveUI;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace Bradano.RenreRix.Tests
{
    // Changes ReactiveUI's main thread for the whole process, so it runs after the other test classes.
    [CollectionDefinition("Media", DisableParallelization = true)]
    public class MediaControlsCollection
    {
    }

    [Collection("Media")]
    public class MediaPlayerTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so each test gets its own folder and tests
        /// that write the same file names do not collide.
        /// </summary>
        private readonly string _folder = Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "mediaplayer-" + Guid.NewGuid().ToString("N"))).FullName;
        private readonly Activity _activity = new Activity();

        static MediaPlayerTests()
        {
            // As on the device: the renderers' Init registers the media views, and the UI runs on the main thread.
            PlayerFastRenderer.Init();
            // Binding the scheduler to the main thread's SynchronizationContext makes view-model
            // changes observed through ReactiveUI arrive on the thread where the views were made.
            RxApp.MainThreadScheduler = new SynchronizationContextScheduler(AndroidDevice.MainThread);
        }

        public void Dispose()
        {
            OnMain(_activity.Finish);
            // An empty round trip after Finish gives the main thread one more turn before the
            // folder holding the media is deleted.
            OnMain(() => { });
            Directory.Delete(_folder, true);
        }

        [Fact]
        public async Task AVideoPlaysPausesSeeksAndStopsAtItsTrimmedEnd()
        {
            // The test's numbers show positions measured from the trim start: the 2–4 s trim gives
            // a 2 s Duration, Seek(1.5 s) reads back as 1500, and the end comes at about 2000; the
            // 2.5 s cue is crossed once during the first play and is not crossed again after the
            // seek.
            var player = new Player { StartTime = TimeSpan.FromSeconds(2), EndTime = TimeSpan.FromSeconds(4), CueTimes = new[] { TimeSpan.FromSeconds(2.5) }, AutoPlay = false, Source = (VideoSource)Video("clip.mp4") };
            var cues = new List<TimeSpan>();
            // Cues are recorded in the order they are raised, and the last assert expects exactly
            // one.
            player.CueEvents.Subscribe(cues.Add);
            var native = Show(player, new PlayerFastRenderer(_activity));

            // Duration is known only once the source has loaded, so the test waits for Ready
            // before checking it.
            await Until(() => native.ViewModel.SourceState == SourceState.Ready);
            Assert.Equal(TimeSpan.FromSeconds(2), native.ViewModel.Duration);

            OnMain(player.Play);
            await Until(() => cues.Count == 1);
            Assert.Equal(PlaybackState.Playing, native.ViewModel.PlaybackState);

            OnMain(player.Pause);
            // Two readings 300 ms apart show that the position is frozen while paused, not merely
            // that the state changed.
            await Task.Delay(300);
            var pausedAt = player.Position;
            await Task.Delay(300);
            Assert.Equal((PlaybackState.Paused, pausedAt), (native.ViewModel.PlaybackState, player.Position));

            OnMain(() => player.Seek(TimeSpan.FromSeconds(1.5)));
            // The position already reads 1500 once OnMain returns, so the seek takes effect
            // synchronously on the main thread.
            Assert.Equal(1500, player.Position);

            OnMain(player.Play);
            await Until(() => native.ViewModel.PlaybackState == PlaybackState.Completed);
            // The end is noticed at the next position check, a little past it when the machine is busy.
            Assert.InRange(player.Position, 1500, 2500);
            Assert.Equal(new[] { TimeSpan.FromSeconds(2.5) }, cues);
        }

        [Fact]
        public async Task AnImageShowsForItsSetTime()
        {
            var path = System.IO.Path.Combine(_folder, "slide.jpg");
            using (var file = File.Create(path))
            {
                // A 40×30 bitmap saved as a JPEG at quality 90; its width of 40 is checked later
                // on the drawable that is shown, which proves the file was decoded and displayed.
                Bitmap.CreateBitmap(40, 30, Bitmap.Config.Argb8888).Compress(Bitmap.CompressFormat.Jpeg, 90, file);
            }

            var player = new Player { Source = new Bradano.Meps.XPlat.Media.Models.ImageSource(path, TimeSpan.FromSeconds(1)) };
            var native = Show(player, new PlayerFastRenderer(_activity));

            await Until(() => native.ViewModel.PlaybackState == PlaybackState.Playing);
            // The stopwatch starts only once Playing is seen, so the 0.9–2 s range allows for the
            // 20 ms polling and for scheduling around the one-second display time.
            var shown = Stopwatch.StartNew();
            await Until(() => native.ViewModel.PlaybackState == PlaybackState.Completed);

            Assert.InRange(shown.Elapsed, TimeSpan.FromSeconds(0.9), TimeSpan.FromSeconds(2));
            // Position ends at the image's full set time, in milliseconds.
            Assert.Equal(1000, player.Position);
            Assert.Equal(40, ((Android.Graphics.Drawables.BitmapDrawable)native.FindViewById<ImageView>(Resource.Id.imageView).Drawable).Bitmap.Width);
        }

        [Fact]
        public async Task AnImageSeekedJustAfterItStartsGoesOnFromThere()
        {
            var path = System.IO.Path.Combine(_folder, "slide.jpg");
            using (var file = File.Create(path))
            {
                Bitmap.CreateBitmap(40, 30, Bitmap.Config.Argb8888).Compress(Bitmap.CompressFormat.Jpeg, 90, file);
            }

            var player = new Player { Source = new Bradano.Meps.XPlat.Media.Models.ImageSource(path, TimeSpan.FromSeconds(5)) };
            var native = Show(player, new PlayerFastRenderer(_activity));
            await Until(() => native.ViewModel.PlaybackState == PlaybackState.Playing);

            // A seek to 2 s followed by 2.5 s of waiting should put the position near 4500; the
            // 3000–5000 range allows for slack but fails if the seek was ignored, which would
            // leave the position near 2500.
            OnMain(() => player.Seek(TimeSpan.FromSeconds(2)));
            await Task.Delay(2500);
            Assert.InRange(player.Position, 3000, 5000);
        }

        [Fact]
        public async Task TrimmerOffsetsMapToTimesAndBackWithoutDrift()
        {
            var trimmer = new Trimmer { StartOffset = TimeSpan.FromSeconds(2), EndOffset = TimeSpan.FromSeconds(8), Source = (VideoSource)Video("clip.mp4") };
            var native = Show(trimmer, new TrimmerFastRenderer(_activity));
            // The left handle leaves zero once the 2 s start offset has been placed, which shows
            // that the trimmer has laid itself out from its times.
            await Until(() => native.LeftHandle.Position > 0);

            // The handles run over the trimmer's width less one handle: a tenth of that is one second of the ten.
            var second = (native.Width - native.LeftHandle.Width) / 10f;
            // Touching one pixel past each handle's position grabs that handle; dragging the left
            // handle one second right and the right handle one second left moves the offsets from
            // 2 s and 8 s to 3 s and 7 s, rounded to three decimals to absorb float error.
            Drag(native, native.LeftHandle.Position + 1, second);
            Drag(native, native.RightHandle.Position + 1, -second);
            Assert.Equal((3000, 7000), (Math.Round(trimmer.StartOffset.TotalMilliseconds, 3), Math.Round(trimmer.EndOffset.TotalMilliseconds, 3)));
            // Letting go of the right handle puts the playhead back at the trim start.
            Assert.Equal(native.LeftHandle.Position + native.LeftHandle.Width, native.PositionBar.Position);

            // A new layout places the handles from their times; dragging back gives the start time it began with.
            OnMain(native.RequestLayout);
            // An empty round trip lets the requested layout finish before the next drag reads the
            // handle positions.
            OnMain(() => { });
            Drag(native, native.LeftHandle.Position + 1, -second);
            // The layout turned the stored 3 s back into a pixel position, so any loss in that
            // conversion would show here as a start time other than 2000.
            Assert.Equal(2000, Math.Round(trimmer.StartOffset.TotalMilliseconds, 3));
        }

        [Fact]
        public async Task AThumbnailIsAFrameOfTheVideoAtTheTimeGiven()
        {
            var video = (VideoSource)Video("clip.mp4");

            // Asks for the frame at 4 s fitted into 320×320; the 640×360 video keeps its shape, so
            // it is scaled by half to 320×180.
            using (var thumbnail = await ThumbnailTools.CreateAsync(video, TimeSpan.FromSeconds(4), 320, 320))
            {
                var options = new BitmapFactory.Options { InJustDecodeBounds = true };
                // With InJustDecodeBounds set, only the size and MIME type are read into options
                // and no pixels are decoded.
                BitmapFactory.DecodeStream(thumbnail, null, options);
                Assert.Equal(("image/jpeg", 320, 180), (options.OutMimeType, options.OutWidth, options.OutHeight));
            }

            // A file that is no video has no frame to make one of.
            File.WriteAllText(System.IO.Path.Combine(_folder, "broken.mp4"), "not a video");
            // An unreadable file makes CreateAsync return null rather than throw.
            Assert.Null(await ThumbnailTools.CreateAsync((VideoSource)System.IO.Path.Combine(_folder, "broken.mp4"), TimeSpan.FromSeconds(1)));
        }

        /// <summary>
        /// Send runs the action on the main thread and blocks until it has finished, so its effects
        /// are visible as soon as OnMain returns.
        /// </summary>
        private static void OnMain(Action action) => AndroidDevice.MainThread.Send(_ => action(), null);

        /// <summary>
        /// Polls every 20 ms and fails the test once 10 s pass without the condition holding.
        /// </summary>
        private static async Task Until(Func<bool> condition)
        {
            var waited = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(waited.Elapsed < TimeSpan.FromSeconds(10), "timed out");
                await Task.Delay(20);
            }
        }

        /// <summary>A ten-second 640×360 video.</summary>
        private string Video(string name)
        {
            var path = System.IO.Path.Combine(_folder, name);
            // A timescale of 1000 and a duration of 10000 units give 10 s, the length that the
            // trim and trimmer arithmetic above rely on.
            File.WriteAllBytes(path, MediaMetadataTests.Mp4("isom", timescale: 1000, duration: 10000, width: 640, height: 360, title: name));
            return path;
        }

        /// <summary>The element's renderer made, given the element and shown as the activity's content, on the main thread.</summary>
        private TNative Show<TNative>(Xamarin.Forms.VisualElement element, TNative renderer) where TNative : View, IVisualElementRenderer
        {
            OnMain(() =>
            {
                // Both steps run on the main thread, where Android views have to be set up and
                // attached.
                renderer.SetElement(element);
                _activity.SetContentView(renderer);
            });
            return renderer;
        }

        /// <summary>A finger put down at x, moved by dx and lifted.</summary>
        private static void Drag(View view, double x, float dx) => OnMain(() =>
        {
            // Touches at the view's vertical middle at times 0, 100 and 200 ms, and lifts at the
            // moved x so the handle is let go where it was dragged.
            var y = view.Height / 2f;
            view.DispatchTouchEvent(MotionEvent.Obtain(0, 0, MotionEventActions.Down, (float)x, y, 0));
            view.DispatchTouchEvent(MotionEvent.Obtain(0, 100, MotionEventActions.Move, (float)x + dx, y, 0));
            view.DispatchTouchEvent(MotionEvent.Obtain(0, 200, MotionEventActions.Up, (float)x + dx, y, 0));
        });
    }
}
