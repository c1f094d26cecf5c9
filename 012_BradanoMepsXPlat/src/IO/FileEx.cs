using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Bradano.Meps.XPlat.IO {
    public static class FileEx {
        /// <summary>
        /// The hash of the file's contents as lowercase hex; the algorithm is disposed.
        /// </summary>
        public static async Task<string> ComputeHashAsync(this IFile file, HashAlgorithm algorithm) {
            using (algorithm)
            using (Stream stream = await file.OpenRead().ConfigureAwait(false)) {
                return Convert.ToHexString(await algorithm.ComputeHashAsync(stream).ConfigureAwait(false)).ToLowerInvariant();
            }
        }

        /// <summary>
        /// Replaces the archive's contents with a zip holding each file under its name.
        /// </summary>
        public static async Task CompressAllFilesAsync(this IFile archive, IEnumerable<IFile> files) {
            using (Stream stream = await archive.OpenReadWrite().ConfigureAwait(false)) {
                stream.SetLength(0);
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Create)) {
                    foreach (IFile file in files) {
                        using (Stream entry = zip.CreateEntry(file.Name).Open())
                        using (Stream source = await file.OpenRead().ConfigureAwait(false)) {
                            await source.CopyToAsync(entry).ConfigureAwait(false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Extracts every entry of the zip archive into the folder, replacing files of the same name.
        /// </summary>
        public static async Task ExtractAllFilesAsync(this IFile archive, IFolder folder) {
            using (Stream stream = await archive.OpenRead().ConfigureAwait(false))
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Read)) {
                zip.ExtractToDirectory(folder.Path, true);
            }
        }
    }
}
