/*
 * Turns a sideload attempt result into a localized message through two overloads that split the
 * results between them. The parameterless overload covers filename and type failures, and the one
 * taking a FilenameInfo fills file-specific templates.
 */
using Bradano.RenreRix.Core.Resources;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.Services.Meps.JWMedia;
using Bradano.Meps.FilenameParsing;

namespace Bradano.RenreRix.Forms.Strings
{
    internal class MediaSideloadAttemptResultStringResolver :
        IUIStringResolver<MediaSideloadAttemptResult, FilenameInfo>
    {
        /// <summary>
        /// Only InvalidFilename and UnknownFileType give text here; FileCorrupted and the unmatched
        /// results give an empty string.
        /// </summary>
        string IUIStringResolver<MediaSideloadAttemptResult, FilenameInfo>.Resolve(MediaSideloadAttemptResult resolveFrom) =>
            resolveFrom switch
            {
                MediaSideloadAttemptResult.FileCorrupted => string.Empty,
                MediaSideloadAttemptResult.InvalidFilename => AppResources.message_file_not_recognized,
                MediaSideloadAttemptResult.UnknownFileType => AppResources.message_file_unknown_type,
                _ => string.Empty,
            };

        /// <summary>
        /// FileCorrupted swaps param.Filename into "{filename}", and both unmatched results swap
        /// param.PubSymbol into "{symbol}"; a null value makes Replace drop the token.
        /// </summary>
        string IUIStringResolver<MediaSideloadAttemptResult, FilenameInfo>.Resolve(
            MediaSideloadAttemptResult resolveFrom, FilenameInfo param) =>
            resolveFrom switch
            {
                MediaSideloadAttemptResult.FileCorrupted => AppResources.message_file_corrupted
                    .Replace(FormattedUIStrings.Filename, param.Filename),
                MediaSideloadAttemptResult.PubMediaUnmatched or MediaSideloadAttemptResult.DocumentUnmatched =>
                    AppResources.message_file_missing_pub.Replace(FormattedUIStrings.Symbol, param.PubSymbol),
                _ => string.Empty,
            };
    }
}
