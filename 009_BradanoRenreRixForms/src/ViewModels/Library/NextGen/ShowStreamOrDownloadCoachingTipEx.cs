/*
 * Counts how many times the user streams, with a separate count for the grid and for media
 * categories, and keeps these counts in persisted settings. Once a count reaches the threshold, it
 * shows a Lottie coaching tip for that source and then marks the tip as acknowledged. After that,
 * the count is no longer read or changed for that source. Each source has its own trigger,
 * settings key, animation file and message.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Bradano.Meps.XPlat.Core.Gatekeeper;
using Bradano.RenreRix.Forms.Extensions;
using Bradano.RenreRix.Forms.Markup;
using Bradano.RenreRix.Forms.Mvvm;
using Bradano.RenreRix.Forms.Services.Coaching;
using Bradano.RenreRix.Forms.Services.Network;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.Forms.Services.Popup;
using Bradano.RenreRix.Services.Library;
using Bradano.RenreRix.Core.Media;
using Splat;
using Bradano.Meps.XPlat.Plugins;
using Bradano.RenreRix.Services.Library.Events;
using StreamingFrom = Bradano.RenreRix.Services.Library.Events.LibraryItemPlaybackRequestedEventArgs.Streamed.From;
using FFImageLoading.Work;
using Bradano.Meps.XPlat.Media.Models;
using static Bradano.Meps.XPlat.Plugins.TaskExtensions;
using static Bradano.Meps.XPlat.Plugins.Unit;
using Validation;
using Bradano.RenreRix.Forms.Services.Coaching.Events;
using Bradano.RenreRix.Core;
using Bradano.RenreRix.Core.Json;
using Bradano.RenreRix.Core.Analytics;
using Bradano.RenreRix.Core.Jwpub;
using Bradano.RenreRix.Services.Catalog;
using Bradano.Meps.PubMedia.Metadata;
using Bradano.Meps.XPlat.Media;
using Bradano.Meps.MepsUnit.Entity;
using Plugin.Settings.Abstractions;
using Bradano.RenreRix.Core.Settings;

namespace Bradano.RenreRix.Forms.ViewModels.Library.NextGen
{
    public static class ShowStreamOrDownloadCoachingTipEx
    {
        /// <summary>
        /// There is one counter key per streaming source, so streaming from the grid and from media
        /// categories reach the threshold independently.
        /// </summary>
        internal const string NumTimesUserHasStreamedGridSettingKey = "num_times_user_has_streamed_grid";
        internal const string NumTimesUserHasStreamedMediaCategoriesSettingKey = "num_times_user_has_streamed_media_categories";
        /// <summary>
        /// With a threshold of 3, the first three calls raise the count 0→1, 1→2 and 2→3. The
        /// fourth call reads 3 and shows the tip.
        /// </summary>
        internal const int NumAllowedStreamAttemptsWithoutDisplayingMenuBeforeShowingCoachingTip = 3;

        public static async Task MaybeShowStreamOrDownloadCoachingTipAsync(this IShowStreamOrDownloadCoachingTip _, ICoachingTipCoordinator coachingTipCoordinator, ISettings settings, StreamingFrom streamingFrom)
        {
            // Any source other than Grid falls through to the media trigger, key, file and
            // message.
            var trigger = streamingFrom == StreamingFrom.Grid ? CoachingTipTrigger.ViewingLibraryGrid : CoachingTipTrigger.ViewingMedia;

            var settingsKey = streamingFrom == StreamingFrom.Grid ? NumTimesUserHasStreamedGridSettingKey : NumTimesUserHasStreamedMediaCategoriesSettingKey;

            if (!coachingTipCoordinator.GetHasBeenAcknowledged(trigger))
            {
                // A missing key reads as 0, so the first call for a source starts counting from
                // zero.
                var numTimesUserHasSelectedStream = settings.GetValueOrDefaultSafely(settingsKey, 0);

                if (numTimesUserHasSelectedStream >= NumAllowedStreamAttemptsWithoutDisplayingMenuBeforeShowingCoachingTip)
                {
                    var filename = streamingFrom == StreamingFrom.Grid ? "coaching_tip_grid.json" : "coaching_tip_media.json";
                    var description = streamingFrom == StreamingFrom.Grid ? AppResources.message_whatsnew_tap_longpress : AppResources.message_whatsnew_stream_video;

                    await coachingTipCoordinator.Presenter.PresentAsync(new CoachingTip<CoachingTipPresentationPayloadLottie>(
                        trigger,
                        new CoachingTipPresentationPayloadLottie(String.Empty, description, filename.ToPlatformPath())));

                    // Acknowledge runs only after PresentAsync finishes. If presenting throws, the
                    // tip is not acknowledged and will be tried again on the next call.
                    coachingTipCoordinator.Acknowledge(trigger);
                }
                else
                {
                    // Once the threshold is reached, the counter is no longer incremented, so it
                    // stays at the threshold value.
                    settings.AddOrUpdateValue(settingsKey, numTimesUserHasSelectedStream + 1);
                }
            }
        }
    }
}
