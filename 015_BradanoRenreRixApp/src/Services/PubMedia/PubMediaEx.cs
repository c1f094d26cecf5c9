/*
 * Extension methods over media files, for picking streaming sources by frame height and for
 * gathering paragraph markers. ToStreamOptions drops files with no positive height. It picks the
 * height nearest the "preferred_streaming_resolution" setting, which defaults to 360. It then
 * builds one VideoSource per distinct height and takes the duration from a file of the chosen
 * height. The marker methods use the markers of the first file that has any and build a lookup
 * from them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bradano.RenreRix.App.ViewModels.Library;
using Bradano.RenreRix.Core.Linq;
using Bradano.RenreRix.Core.Primitives;
using Bradano.RenreRix.Services.PubMedia;
using Bradano.Meps.FilenameParsing;
using Bradano.Meps.PubMedia;
using Bradano.Meps.PubMedia.Metadata;
using Bradano.Meps.XPlat.Media.Models;
using Plugin.Settings.Abstractions;
using Validation;

namespace Bradano.RenreRix.App.Services.PubMedia
{
    public static  class PubMediaEx
    {
        /// <summary>
        /// Converts the remoteMediaFiles.
        /// </summary>
        /// <returns>StreamOptions</returns>
        public static StreamOptions ToStreamOptions(this IEnumerable<IMediaFile> remoteMediaFiles, ISettings settings)
        {
            Requires.NotNullOrEmpty(remoteMediaFiles, nameof(remoteMediaFiles));
            Requires.NotNull(settings, nameof(settings));

            // Where is deferred, so this filter runs again on each later pass: FindClosest,
            // DistinctBy and First.
            remoteMediaFiles = remoteMediaFiles.Where(file => file.FrameHeight > 0);
            // The chosen height is then used as a dictionary key and in First below. Both throw
            // unless it equals one of the filtered heights.
            var selectedResolution = settings
                .GetValueOrDefault("preferred_streaming_resolution", 360)
                .FindClosest(remoteMediaFiles.Select(m => m.FrameHeight));

            // One entry per frame height is kept so that ToDictionary, which throws on duplicate
            // keys, gets unique heights. Each key maps to that file's download URL and label.
            var sources = remoteMediaFiles
                    .DistinctBy(file => file.FrameHeight)
                    .ToDictionary(metadata => metadata.FrameHeight, metadata => new VideoSource(metadata.File.DownloadUrl, metadata.Label));

            // Duration is read as seconds from the first file whose height matches the chosen one.
            return new StreamOptions(
                source: sources[selectedResolution],
                sourceResolutions: sources,
                duration: TimeSpan.FromSeconds(remoteMediaFiles.First(file => file.FrameHeight == selectedResolution).Duration));
        }

        /// <summary>
        /// Collates an enumerable of distinct paragraph markers across all files.
        /// </summary>
        /// <param name="files">The files.</param>
        /// <returns>An enumerable of paragraph markers for the specified mediaFiles.</returns>
        public static IEnumerable<IMarker> GetDistinctParagraphMarkers(this IEnumerable<IMediaFile> files)
            => files.GetParagraphMarkersLookup()?.ParagraphsByMarker.Keys ?? Enumerable.Empty<IMarker>();

        /// <summary>
        /// Only the first non-null marker set is used, and those of later files are ignored. When
        /// no file has markers this returns default, which GetDistinctParagraphMarkers turns into
        /// an empty sequence.
        /// </summary>
        public static PubMediaParagraphMarkerLookup GetParagraphMarkersLookup(this IEnumerable<IMediaFile> files)
        {
            var container = files.Select(file => file.Markers).FirstOrDefault(markers => markers != null);

            if (container == null)
            {
                return default;
            }

            return PubMediaParagraphMarkerLookup.Create(container);
        }
    }
}
