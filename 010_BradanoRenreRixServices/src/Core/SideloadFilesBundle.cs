/*
 * Sorts a list of files into three read-only lists by lower-cased extension: .jwpub and .zip as
 * publications, .mp4, .m4v and .mp3 as media, and .renrerix as backups. Any other extension is
 * dropped. Sorting runs through Parallel.ForEach into concurrent bags, so the order inside each
 * list need not match the input order.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Bradano.Meps.XPlat.IO;
using IOPath = System.IO.Path;

namespace Bradano.RenreRix.Services.Core
{
    public class SideloadFilesBundle
    {
        private const string ZipFileExtension = ".zip";
        private const string JWPubFileExtension = ".jwpub";
        private const string RenreRixFileExtension = ".renrerix";

        private const string MP4FileExtension = ".mp4";
        private const string M4VFileExtension = ".m4v";
        private const string MP3FileExtension = ".mp3";

        public SideloadFilesBundle(IList<IFile> unsortedFiles)
        {
            var media = new ConcurrentBag<IFile>();
            var jwpub = new ConcurrentBag<IFile>();
            var renrerix = new ConcurrentBag<IFile>();
            Parallel.ForEach(unsortedFiles, (file) =>
            {
                // GetExtension keeps the leading dot, and lower-casing makes "Talk.MP4" match
                // ".mp4". Names with no extension reach the default case.
                var extension = IOPath.GetExtension(file.Name).ToLower();
                switch (extension)
                {
                    case JWPubFileExtension:
                    case ZipFileExtension:
                        jwpub.Add(file);
                        break;
                    case MP4FileExtension:
                    case MP3FileExtension:
                    case M4VFileExtension:
                        media.Add(file);
                        break;
                    case RenreRixFileExtension:
                        renrerix.Add(file);
                        break;
                    default:
                        break;
                }
            });

            // The bags are copied into lists once, so the properties do not change after
            // construction.
            MediaFiles = media.ToList();
            JwPubFiles = jwpub.ToList();
            RenreRixFiles = renrerix.ToList();
        }

        public IReadOnlyList<IFile> MediaFiles { get; }

        public IReadOnlyList<IFile> JwPubFiles { get; }

        public IReadOnlyList<IFile> RenreRixFiles { get; }
    }
}
