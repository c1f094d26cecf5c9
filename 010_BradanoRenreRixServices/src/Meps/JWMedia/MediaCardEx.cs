/*
 * Decides whether a locally held media file is stale by comparing its checksum with the checksums
 * known for the remote copy.
 */
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Bradano.Meps.FilenameParsing;
using Bradano.Meps.Mediator.Entity;
using Bradano.Meps.PubMedia.Metadata;
using Bradano.RenreRix.Meps.JWMedia;

namespace Bradano.RenreRix.Services.Meps.JWMedia
{
    public static class MediaCardEx
    {
        public static bool IsOutOfDate(this IMediaCard mediaCard, IMediaItem mediatorItem)
        {
            // A missing item or a missing local checksum counts as up to date, and so does a file
            // whose parsed name carries an edition.
            if (mediatorItem is null || mediaCard.Checksum is null) return false;

            var filenameInfo = FilenameParser.TryParse(Path.GetFileName(mediaCard.FilePath), out var info);
            if (filenameInfo && !string.IsNullOrEmpty(info.Edition)) return false;

            return !mediatorItem.Checksums.Contains(mediaCard.Checksum);
        }

        public static bool IsOutOfDate(this IMediaCard mediaCard, IEnumerable<IMediaFile> remoteMedia)
        {
            var mediaChecksum = mediaCard.Checksum;

            // An empty remote list yields false.
            return mediaChecksum != null
                && remoteMedia.Any()
                && !remoteMedia.Select(media => media.File.Checksum).Contains(mediaChecksum);
        }
    }
}
