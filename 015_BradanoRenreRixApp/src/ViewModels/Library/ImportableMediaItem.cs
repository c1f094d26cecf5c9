/*
 * Presents one media entry that the user can import from a local video file. The three Create
 * overloads each build a media key from a different source and pair it with a callback that
 * sideloads the finished file. The ImportMedia command runs BeginImport. BeginImport hands an
 * ImportDestinationProvider to whoever handles the ImportFile interaction, which is expected to
 * validate a filename and write the data. If that handler reports success and a file exists, the
 * callback processes it, and an invalid result is reported through the Inform interaction.
 * Failures along the way are also pushed to _importFailed.
 */
using ReactiveUI;
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.IO;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Meps.JWMedia;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.Mediator.Entity;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.Meps.XPlat.IO;
using Xamarin.Essentials.Interfaces;
using MediaType = Bradano.RenreRix.Meps.JWMedia.MediaType;

namespace Bradano.RenreRix.App.ViewModels.Library
{
    public sealed class ImportableMediaItem : IImportableMediaItem
    {
        private readonly IMepsUnit _mepsUnit;
        private readonly IFileStorage _fileStorage;
        private readonly IPreferences _preferences;
        /// <summary>
        /// Receives the written destination file and returns the sideload outcome; each factory
        /// supplies its own version.
        /// </summary>
        private readonly Func<IMediaImport, Task<MediaSideload>> _sideloadMedia;
        /// <summary>
        /// Signalled for every failed import path in BeginImport, and also whenever a sideload
        /// returns no media card.
        /// </summary>
        private readonly Subject<Unit> _importFailed = new Subject<Unit>();

        private readonly MediaKey _mediaKey;
        private readonly MediaSource _mediaSource;

        #region Interaction
        /// <summary>
        /// The handler gets the destination provider and must return Success only after it has
        /// written the file.
        /// </summary>
        public Interaction<IImportDestinationProvider, MediaImportResult> ImportFile { get; }
            = new Interaction<IImportDestinationProvider, MediaImportResult>();

        public Interaction<InformDialog, Unit> Inform { get; }
            = new Interaction<InformDialog, Unit>();
        #endregion

        private ImportableMediaItem(MediaKey mediaKey,
            MediaSource mediaSource,
            IMepsUnit mepsUnit,
            IFileStorage fileStorage,
            IPreferences preferences,
            Func<IMediaImport, Task<MediaSideload>> sideloadMedia)
        {
            _mepsUnit = mepsUnit;
            _fileStorage = fileStorage;
            _preferences = preferences;
            _sideloadMedia = sideloadMedia;
            _mediaKey = mediaKey;
            _mediaSource = mediaSource;

            // The command's bool result is BeginImport's return value.
            ImportMedia = ReactiveCommand.CreateFromTask(BeginImport);
        }

        public ReactiveCommand<Unit, bool> ImportMedia { get; }

        public static ImportableMediaItem Create(
            Multimedia multimedia,
            ChapterLocation chapter,
            IMepsUnit mepsUnit,
            IFileStorage fileStorage,
            IPreferences preferences,
            IMediaSideloader mediaSideloader)
        {
            // Key for media tied to a specific chapter location.
            var mediaKey = MediaKeys.ToMediaKey(multimedia, chapter);

            return new ImportableMediaItem(mediaKey,
                MediaSource.Jwpub,
                mepsUnit,
                fileStorage,
                preferences,
                async destinationFile =>
                {
                    // The file is looked up again by path so the sideloader gets it from storage
                    // rather than from the import wrapper.
                    var file = await fileStorage.GetFile(destinationFile.Path);

                    return await mediaSideloader.ProcessAsync(mediaKey, multimedia, file);
                });
        }

        public static ImportableMediaItem Create(
            Multimedia multimedia,
            IMepsUnit mepsUnit,
            IFileStorage fileStorage,
            IPreferences preferences,
            IMediaSideloader mediaSideloader)
        {
            // Same as the overload above, but the key comes only from the multimedia entry,
            // without a chapter.
            var mediaKey = MediaKeys.GetMediaKeyBuilder(multimedia);

            return new ImportableMediaItem(mediaKey,
                MediaSource.Jwpub,
                mepsUnit,
                fileStorage,
                preferences,
                async destinationFile =>
                {
                    var file = await fileStorage.GetFile(destinationFile.Path);

                    return await mediaSideloader.ProcessAsync(mediaKey, multimedia, file);
                });
        }

        public static ImportableMediaItem Create(
            IMediaItem mediatorItem,
            IMepsUnit mepsUnit,
            IFileStorage fileStorage,
            IPreferences preferences,
            IMediaSideloader mediaSideloader)
        {
            // Missing mediator values get fixed defaults: a null language symbol gives
            // MepsLanguage -1, a null issue date gives 0, a null document id gives 0 and a null
            // track gives -1. The media type is always Video.
            var mediaKey = new MediaKey.Builder
            {
                MepsLanguage = mediatorItem.LanguageSymbol == null ? -1
                    : (int)mepsUnit.GetLanguage(mediatorItem.LanguageSymbol).Id,
                IssueTagNumber = mediatorItem.IssueDate ?? 0,
                KeySymbol = mediatorItem.PubSymbol,
                MediaType = MediaType.Video,
                MepsDocumentId = mediatorItem.DocumentId ?? 0,
                Track = mediatorItem.Track ?? -1
            };

            // Mediator items use MediaSource.Mediator, which makes the destination provider write
            // straight into the root folder.
            return new ImportableMediaItem(mediaKey,
                MediaSource.Mediator,
                mepsUnit,
                fileStorage,
                preferences,
                async destinationFile =>
                {
                    var file = await fileStorage.GetFile(destinationFile.Path);

                    return await mediaSideloader.ProcessAsync(mediatorItem, file);
                });
        }

        private async Task<bool> BeginImport()
        {
            // A new provider is created for every command run, so parsed filename state never
            // carries over between imports.
            var destinationProvider = new ImportDestinationProvider(_mediaKey, _mepsUnit, _fileStorage, _preferences, _mediaSource);

            var importFileResult = await ImportFile.Handle(destinationProvider);

            // DestinationFile is checked as well because a handler could report Success without
            // CreateDestinationFile ever being called.
            if (importFileResult == MediaImportResult.Success && destinationProvider.DestinationFile != null)
            {
                try
                {
                    var sideloadResult = await _sideloadMedia(destinationProvider.DestinationFile);

                    // This signal is raised independently of the switch below, so a missing card
                    // can still lead to a true return if the attempt result is not one of the
                    // listed failures.
                    if (sideloadResult.MediaCard == null)
                    {
                        _importFailed.OnNext(Unit.Default);
                    }

                    switch (sideloadResult.MediaSideloadAttemptResult)
                    {
                        // These three outcomes show the invalid-video dialog and then fall through
                        // to return false.
                        case MediaSideloadAttemptResult.FileNotValid:
                        case MediaSideloadAttemptResult.NotFoundOnDisk:
                        case MediaSideloadAttemptResult.FileCorrupt:
                            await Inform.Handle(InformDialog.InvalidMp4);
                            break;
                        default:
                            // Any other attempt result counts as a successful import.
                            return true;
                    }
                }
                catch
                {
                    _importFailed.OnNext(Unit.Default);
                }
            }
            else
            {
                _importFailed.OnNext(Unit.Default);
            }

            return false;
        }
    }
}
