/*
 * Turns a media sideload result into a user-facing message from AppResources. The two overloads
 * cover different results, and each returns an empty string for any result it does not handle. For
 * example, FileCorrupt with a Filename of "a.mp4" gives message_file_corrupted with "{filename}"
 * replaced by "a.mp4".
 */
using Bradano.RenreRix.Core.Resources;
using Bradano.RenreRix.App;
using Bradano.RenreRix.Services.Meps.JWMedia;
using Bradano.Meps.FilenameParsing;

namespace Bradano.RenreRix.App.Strings
{
    public sealed class MediaSideloadAttemptResultStringResolver : IUIStringResolver<MediaSideloadAttemptResult, FilenameInfo>
    {
        /// <summary>
        /// param is read only for FileCorrupt and CorrespondingJwpubNotInstalled. For those two
        /// results a null param throws NullReferenceException.
        /// </summary>
        public string Resolve(MediaSideloadAttemptResult resolveFrom, FilenameInfo param)
        {
            switch (resolveFrom)
            {
                case MediaSideloadAttemptResult.FileCorrupt:
                    return AppResources.message_file_corrupted.Replace("{filename}", param.Filename);
                case MediaSideloadAttemptResult.CorrespondingJwpubNotInstalled:
                    // The missing-publication message, filled with the symbol parsed from the
                    // filename.
                    return AppResources.message_file_missing_pub.Replace("{symbol}", param.PubSymbol);
            }

            // ItemNotKnown and FileFormatNotSupported also land here; they are resolved only by
            // the one-argument overload.
            return string.Empty;
        }

        /// <summary>
        /// Overload for results whose message needs no filename details.
        /// </summary>
        public string Resolve(MediaSideloadAttemptResult resolveFrom)
        {
            switch (resolveFrom)
            {
                case MediaSideloadAttemptResult.ItemNotKnown:
                    return AppResources.message_file_not_recognized;
                case MediaSideloadAttemptResult.FileFormatNotSupported:
                    return AppResources.message_file_unknown_type;
            }

            return string.Empty;
        }
    }
}
