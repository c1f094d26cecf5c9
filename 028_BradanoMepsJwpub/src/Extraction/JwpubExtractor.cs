using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Bradano.Meps.Jwpub.Manifest;

namespace Bradano.Meps.Jwpub.Extraction
{
    public interface IJwpubExtractor
    {
        /// <summary>
        /// Reads the manifest of the publication file that openFile opens; throws
        /// InvalidDataException when the file is no publication file.
        /// </summary>
        Task<IJwpubExtractionPackage> CreateExtractionPackageAsync(Func<Task<Stream>> openFile);
    }

    public interface IJwpubExtractionPackage
    {
        JwpubManifest Manifest { get; }

        /// <summary>
        /// Extracts the publication into a folder named after the file (its name less ".jwpub")
        /// inside parentFolder, and returns that folder.
        /// </summary>
        Task<DirectoryInfo> ExtractToAsync(DirectoryInfo parentFolder);
    }

    /// <summary>
    /// A publication file is a zip holding manifest.json, the publication's database (named in
    /// the manifest) and its image and media files.
    /// </summary>
    internal sealed class JwpubExtractor : IJwpubExtractor
    {
        internal const string ManifestFileName = "manifest.json";

        public async Task<IJwpubExtractionPackage> CreateExtractionPackageAsync(Func<Task<Stream>> openFile)
        {
            using var stream = await openFile().ConfigureAwait(false);
            using var zip = new ZipArchive(stream, ZipArchiveMode.Read);
            var entry = zip.GetEntry(ManifestFileName) ?? throw new InvalidDataException($"The publication file has no {ManifestFileName}.");
            using var reader = new StreamReader(entry.Open());
            var manifest = JsonConvert.DeserializeObject<JwpubManifest>(await reader.ReadToEndAsync().ConfigureAwait(false));
            if (manifest?.Publication is null || string.IsNullOrEmpty(manifest.Name))
            {
                throw new InvalidDataException($"The publication file's {ManifestFileName} names no publication.");
            }
            return new Package(manifest, openFile);
        }

        private sealed class Package : IJwpubExtractionPackage
        {
            private readonly Func<Task<Stream>> _openFile;

            internal Package(JwpubManifest manifest, Func<Task<Stream>> openFile)
            {
                Manifest = manifest;
                _openFile = openFile;
            }

            public JwpubManifest Manifest { get; }

            public async Task<DirectoryInfo> ExtractToAsync(DirectoryInfo parentFolder)
            {
                var folder = new DirectoryInfo(Path.Combine(parentFolder.FullName, Path.GetFileNameWithoutExtension(Manifest.Name)));
                using var stream = await _openFile().ConfigureAwait(false);
                using var zip = new ZipArchive(stream, ZipArchiveMode.Read);
                zip.ExtractToDirectory(folder.FullName, overwriteFiles: true);
                return folder;
            }
        }
    }
}
