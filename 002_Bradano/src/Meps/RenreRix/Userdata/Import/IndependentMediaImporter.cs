/*
 * Imports a media stream into a content-addressed store. The stream is hashed, and a row in the
 * IndependentMedia table with the same hash is reused. Otherwise a new row with a GUID-based file
 * name is inserted inside a transaction while the bytes are copied into the media directory. The
 * database task is awaited on each call. The stream is rewound before hashing and again before
 * copying, so callers must pass a seekable stream. An extension method sends a Thumbnail through
 * the same import.
 */
using SQLite;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Bradano.Meps.RenreRix.Userdata.Schema;
using Bradano.Meps.XPlat.Core.IO;
using Bradano.Meps.XPlat.Sqlite;

namespace Bradano.Meps.RenreRix.Userdata.Import
{
    internal sealed class IndependentMediaImporter : IIndependentMediaImporter
    {
        /// <summary>
        /// Folder that holds imported files; rows store only the file name relative to it.
        /// </summary>
        private readonly DirectoryInfo _independentMediaDirectory;
        private readonly Task<IWritableSqliteDb> _databaseTask;


        internal IndependentMediaImporter(DirectoryInfo independentMediaDirectory, Task<IWritableSqliteDb> databaseTask)
        {
            _independentMediaDirectory = independentMediaDirectory;
            _databaseTask = databaseTask;
        }


        public async Task<IndependentMediaDto> ImportAsync(Stream file, string mimeType, string filename)
        {
            file.Seek(0, SeekOrigin.Begin);
            string hash = await file.ComputeSha256HexAsync().ConfigureAwait(false);

            // Identical bytes map to one row: a second import returns the first row and keeps that
            // row's original filename and MIME type.
            var existingMedia = await FindMediaWithHashAsync(hash).ConfigureAwait(false);
            if (existingMedia != null)
            {
                // A row can exist without its file; when nothing in the folder matches the stored
                // name, the stream is written under that name again.
                if (_independentMediaDirectory.GetFiles(existingMedia.FilePath).FirstOrDefault() is null)
                    await CopyAsync(file, existingMedia.FilePath).ConfigureAwait(false);
                return existingMedia;
            }

            using var conn = await (await _databaseTask.ConfigureAwait(false)).OpenReadWriteAsync().ConfigureAwait(false);
            // The insert and the copy share one transaction: if copying throws, the rollback
            // removes the new row, so no new row is left pointing at a missing file.
            conn.BeginTransaction();
            try
            {
                var dto = RegisterMediaAsync(filename, hash, mimeType, conn);
                await CopyAsync(file, dto.FilePath).ConfigureAwait(false);
                conn.Commit();
                return dto;
            }
            catch (Exception)
            {
                conn.Rollback();
                throw;
            }
        }

        private async Task<FileInfo> CopyAsync(Stream file, string destinationFilename)
        {
            // Hashing left the stream at its end; rewinding here makes the copy start at the first
            // byte.
            file.Seek(0, SeekOrigin.Begin);

            var destination = new FileInfo(Path.Combine(_independentMediaDirectory.FullName, destinationFilename));
            try
            {
                using var destinationStream = destination.Create();
                await file.CopyToAsync(destinationStream).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Deletes a partially written file before rethrowing; Create overwrites any file
                // that already has this name.
                destination.Delete();
                throw;
            }

            return destination;
        }

        private IndependentMediaDto RegisterMediaAsync(string originalFilename, string hash, string mimeType, SQLiteConnection conn)
        {
            // FilePath is a new GUID plus the original extension, so "talk.mp3" becomes
            // "<guid>.mp3", and a name without a dot gives the bare GUID.
            var dto = new IndependentMediaDto
            {
                FilePath = $"{Guid.NewGuid()}{Path.GetExtension(originalFilename)}",
                OriginalFilename = originalFilename,
                Hash = hash,
                MimeType = mimeType,
            };
            conn.Insert(dto);
            return dto;
        }

        private async Task<IndependentMediaDto> FindMediaWithHashAsync(string hash)
        {
            using var conn = (await _databaseTask).OpenRead();
            // Parameterised lookup; FindWithQuery yields the first matching row, or null when no
            // row matches.
            return conn.FindWithQuery<IndependentMediaDto>(
                "SELECT * FROM IndependentMedia WHERE Hash = ?;",
                hash
            );
        }
    }
    
    internal interface IIndependentMediaImporter
    {
        Task<IndependentMediaDto> ImportAsync(Stream data, string mimeType, string filename);
    }

    internal static class IndependentMediaImporterEx
    {
        internal static Task<IndependentMediaDto> ImportThumbnailAsync(this IIndependentMediaImporter importer, Playlists.Thumbnail thumbnail)
        {
            // A GUID string has no dot, so thumbnails are stored under a bare GUID file name and
            // their type survives only in MimeType.
            return importer.ImportAsync(thumbnail.Stream, thumbnail.MimeType, Guid.NewGuid().ToString());
        }
    }
}
