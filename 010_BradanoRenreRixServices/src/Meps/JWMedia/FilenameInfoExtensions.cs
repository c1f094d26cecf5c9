/*
 * Turns a parsed media filename into a MediaKey or a publication variation. ToMediaKey classifies
 * the file format as video or image, resolves the language code through the given MEPS unit and
 * fills a MediaKey.Builder. GetPublicationVariation returns the edition or specialty the filename
 * carries.
 */
using System;
using System.Linq;
using Splat;
using Bradano.Meps.FilenameParsing;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.PubMedia;

namespace Bradano.RenreRix.Services.Meps.JWMedia
{
    public static class FilenameInfoExtensions
    {
        public static MediaKey ToMediaKey(this FilenameInfo filenameInfo, IMepsUnit mepsUnit)
        {
            var videoFormats = new[] { "m4v", "mp4", "3gp" };
            var imageFormats = new[] { "jpeg", "jpg", "png", "svg" };
            MediaType? mediaType;
            // Format matching is case-sensitive against the lowercase lists. "mp4" gives Video,
            // but "MP4", an unlisted format or a null format falls to the default branch, which
            // logs and returns null.
            switch (filenameInfo.FileFormat)
            {
                case var s when videoFormats.Contains(s):
                    mediaType = MediaType.Video;
                    break;

                case var s when imageFormats.Contains(s):
                    mediaType = MediaType.Image;
                    break;

                default:
                    LogHost.Default.Error($"Unsupported file type \"{filenameInfo.Filename}\"", nameof(ToMediaKey));
                    return null;
            }

            // -1 stands for no language. It is kept when the filename has no language code or the
            // unit finds no language for it.
            int mepsLanguageId = -1;
            if (filenameInfo.LangCode != null)
            {
                mepsLanguageId = (int?)mepsUnit.GetLanguage(filenameInfo.LangCode)?.Id ?? -1;
            }

            int track = -1;
            if (filenameInfo.TrackNum.HasValue)
            {
                track = filenameInfo.TrackNum.Value;
            }

            // mediaType.Value cannot throw here, because every switch branch that leaves it unset
            // has already returned.
            return (MediaKey)new MediaKey.Builder
            {
                BookNumber = filenameInfo.BibleBookNum,
                IssueTagNumber = filenameInfo.IssueTagNumber,
                KeySymbol = filenameInfo.PubSymbol,
                MediaType = mediaType.Value,
                MepsDocumentId = filenameInfo.MepsDocumentId,
                MepsLanguage = mepsLanguageId,
                Track = track
            };
        }

        public static PublicationVariation GetPublicationVariation(
            this FilenameInfo filenameInfo)
        {
            // Edition wins when both are set; when neither is set the method returns null.
            switch (filenameInfo)
            {
                case var x when x.Edition != null:
                    return PublicationVariation.Create(
                        PubMedia.Variation.Edition, x.Edition);

                case var x when x.Specialty != null:
                    return PublicationVariation.Create(
                        PubMedia.Variation.Specialty, x.Specialty);
            }

            return null;
        }
    }
}
