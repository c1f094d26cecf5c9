/*
 * Translates FileFormat values into the comma-separated extension lists used in server queries,
 * and maps a single extension string back to a FileFormat.
 */
using System;
using System.Linq;

namespace Bradano.Meps.PubMedia.Query
{
    /// <summary>
    /// An extension class for FileFormat to translate
    /// those values to server query strings and vice-versa.
    /// </summary>
    internal static class FileFormats
    {
        internal static string ToQueryString(this FileFormat fileFormat)
        {
            switch (fileFormat)
            {
                case FileFormat.Video:
                    return "mp4,m4v";
                case FileFormat.Audio:
                    return "mp3";
                case FileFormat.Jwpub:
                    return "jwpub";
                default:
                    // Any value outside the three cases, such as an integer cast to FileFormat,
                    // throws and reports its numeric value.
                    throw new ArgumentException($"Invalid FileFormat received with value: {(int)fileFormat}");
            }
        }

        internal static string ToQueryString(this FileFormat[] formats)
        {
            // Convert "Any" search to all formats first.
            if (!formats.Any())
            {
                // Each defined enum value is converted below, so a defined member without a case
                // above throws.
                formats = (FileFormat[])Enum.GetValues(typeof(FileFormat));
            }

            // For example, {Audio, Jwpub} joins to "mp3,jwpub".
            return string.Join(",", formats.Select((format) =>
            {
                return ToQueryString(format);
            }));
        }

        internal static FileFormat? ToFileFormat(this string formatString)
        {
            // ToLower makes matching case-insensitive, so "MP4" gives Video; unknown strings give
            // null rather than throwing.
            switch (formatString.ToLower())
            {
                case "mp4":
                case "m4v":
                    return FileFormat.Video;
                case "mp3":
                    return FileFormat.Audio;
                case "jwpub":
                    return FileFormat.Jwpub;
                default:
                    return null;
            }
        }
    }
}
