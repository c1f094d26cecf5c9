/*
 * Checks that a user-chosen filename describes the expected video, then creates the file that
 * imported bytes are written to. ValidateFilename parses the name and stores the parsed info in a
 * field. CreateDestinationFile later reads that field to work out the target folder, so it is only
 * meaningful after a successful validation. The created file is kept in DestinationFile so the
 * caller can locate it once the copy finishes.
 */
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Extensions;
using Bradano.RenreRix.Services.Meps.JWMedia;
using Bradano.Meps.FilenameParsing;
using Bradano.Meps.XPlat.IO;
using Xamarin.Essentials.Interfaces;

using System;
using System.IO;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Bradano.RenreRix.Meps.Utility;
using Bradano.RenreRix.IO;

namespace Bradano.RenreRix.App.ViewModels.Library
{
    public sealed class ImportDestinationProvider : IImportDestinationProvider
    {
        /// <summary>
        /// Key the chosen file must match; also used to decide whether a JWPUB item gets its own
        /// subfolder.
        /// </summary>
        private readonly MediaKey _mediaKey;
        private readonly IMepsUnit _mepsUnit;
        private readonly IFileStorage _fileStorage;
        private readonly IPreferences _preferences;
        private readonly MediaSource _mediaSource;
        /// <summary>
        /// Written by every ValidateFilename call through the parser's out parameter, including
        /// failed ones, and read by CreateDestinationFile.
        /// </summary>
        private FilenameInfo _filenameInfo;

        public ImportDestinationProvider(MediaKey mediaKey,
            IMepsUnit mepsUnit,
            IFileStorage fileStorage,
            IPreferences preferences,
            MediaSource mediaSource)
        {
            _mediaKey = mediaKey;
            _mepsUnit = mepsUnit;
            _fileStorage = fileStorage;
            _preferences = preferences;
            _mediaSource = mediaSource;
        }

        public IMediaImport DestinationFile { get; private set; }

        public async Task<Stream> CreateDestinationFile(string filename)
        {
            // Derived from the parsed filename rather than from _mediaKey; the two are equal after
            // a successful ValidateFilename.
            var destinationFolder = _filenameInfo.ToMediaKey(_mepsUnit).GetDestinationFolder(_mepsUnit);
            var rootFolder = await _fileStorage.GetPreferredStorageLocation(FileStorageLibrary.JwMedia, _preferences).FirstAsync();

            var destinationSubFolder = rootFolder;
            // JWPUB media other than songbooks goes into a per-key subfolder, reused if it already
            // exists; mediator media and songbooks go directly into the root folder.
            if (_mediaSource == MediaSource.Jwpub && !_mediaKey.IsSongbook())
            { 
                destinationSubFolder = await rootFolder.CreateFolder(destinationFolder, CollisionOption.OpenIfExists);
            }

            // ReplaceExisting means importing the same filename twice overwrites the earlier copy.
            var file = await destinationSubFolder.CreateFile(filename, CollisionOption.ReplaceExisting);

            // Set only here, so it stays null until a destination file has actually been created.
            DestinationFile = new FileMediaImport(file);

            return await DestinationFile.Open();
        }

        public bool ValidateFilename(string filename)
        {
            // Only names that parse and carry an m4v or mp4 extension are considered; anything
            // else returns false.
            if (FilenameParser.TryParse(filename, out _filenameInfo)
                && (_filenameInfo.FileFormat == "m4v"
                    || _filenameInfo.FileFormat == "mp4"))
            {
                var mk = _filenameInfo.ToMediaKey(_mepsUnit);

                // The parsed name must map to exactly the media key this provider was built for.
                return mk.Equals(_mediaKey);
            }

            return false;
        }

        private sealed class FileMediaImport : IMediaImport
        {
            private readonly IFile _file;

            public FileMediaImport(IFile file)
            {
                _file = file;
            }

            public string Path => _file.Path;

            public Task<Stream> Open()
            {
                return _file.OpenReadWrite();
            }
        }
    }
}
