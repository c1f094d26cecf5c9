/*
 * Sideloads video files and jwpub packages into the media library. Each path parses the filename
 * with FilenameParser and accepts only mp4 or m4v video. For each video it turns the name into a
 * media key, matches that key against locally cached mediator items or multimedia in installed
 * publications, reads video metadata from the file stream, builds VideoMetadata and hands it to
 * the media installer. ValidateAsync records in _cachedMediaSources which source matched a
 * filename, and InstallAsync removes that entry, so validation is expected to run before
 * installation for the same name. New installs are pushed through the subject exposed as
 * MediaSideloadInstallations, and several paths delete candidates that sit in the temp area once
 * processing ends.
 */
using Splat;
using CommonServiceLocator;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Bradano.RenreRix.Core.Resources;
using Bradano.RenreRix.IO;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.Utility;
using Bradano.RenreRix.Services.Mediator;
using Bradano.RenreRix.Services.Meps.JWPub;
using Bradano.Meps.FilenameParsing;
using Bradano.Meps.Mediator.Entity;
using Bradano.Meps.Mediator;
using Bradano.Meps.Jwpub.Entity;
using Bradano.RenreRix.Services.Extensions;
using Bradano.Meps.XPlat.Core.FileBrokerage;
using Bradano.Meps.XPlat.Core.IO;
using Bradano.Meps.XPlat.Core.Utils;
using Bradano.Meps.XPlat.Core.Gatekeeper;
using Bradano.Meps.XPlat.Media.Metadata;
using Bradano.Meps.XPlat.Core.Http;
using Bradano.Meps.XPlat.IO;
using Bradano.Meps.PubMedia;
using Bradano.Meps.PubMedia.Metadata;
using Bradano.Meps.PubMedia.Query;
using Xamarin.Essentials.Interfaces;
using Validation;

namespace Bradano.RenreRix.Services.Meps.JWMedia
{
    /// <summary>
    /// One instance fills several roles so that validation and installation share
    /// _cachedMediaSources and every install path reports through the same subject.
    /// </summary>
    public class SideloadingService
		: IMediaSideloader
		, IMediaSideloadNotifier
		, IImportedFileValidator
		, IImportedFileInstaller
		, IEnableLogger
		, IGatekeeperClient
	{
		private readonly IFileStorage _fileStorage;
		private readonly IPreferences _preferences;
		private readonly IMepsUnit _mepsUnit;
		private readonly IPublicationCollection _publicationCollection;
		private readonly IJwpubInstallerService _jwpubInstallerService;
		private readonly IMediaInstallerService _mediaInstallerService;
		private readonly IMediaCollection _mediaCollection;
		private readonly IPubMediaClient _pubMediaClient;
		/// <summary>
		/// Turns a MediaSideloadAttemptResult, with the filename info where it is given, into the
		/// user-facing message returned on the string side of Either.
		/// </summary>
		private readonly IUIStringResolver<MediaSideloadAttemptResult, FilenameInfo> _sideloadUiStringResolver;
		private readonly IMediatorClient _mediator;
		/// <summary>
		/// Memoizes the pending PubMedia query task per Bible book number, so callers asking for
		/// the same book share one request; capacity 1 keeps only the most recent book.
		/// </summary>
		private readonly MemoizingMRUCache<int, Task<IHttpRequestResult<IReadOnlyDictionary<Bradano.Meps.PubMedia.Query.FileFormat, IEnumerable<IMediaFile>>>>> _cachedPubMediaBibleBooks;
		/// <summary>
		/// Same memoization as the Bible book cache, keyed by publication key, also holding a
		/// single entry.
		/// </summary>
		private readonly MemoizingMRUCache<IPublicationKey, Task<IHttpRequestResult<IReadOnlyDictionary<Bradano.Meps.PubMedia.Query.FileFormat, IEnumerable<IMediaFile>>>>> _cachedPubMediaPublications;
		/// <summary>
		/// Backs MediaSideloadInstallations; OnNext is called after each new install across the
		/// processing paths.
		/// </summary>
		private readonly Subject<(IMediaCard mediaCard, IFile mediaFile)> _mediaSideloadInstallationsSubject = new Subject<(IMediaCard mediaCard, IFile mediaFile)>();
		/// <summary>
		/// Source chosen by ValidateAsync per parsed filename, read and removed by InstallAsync;
		/// TryAdd keeps the first entry until it is removed.
		/// </summary>
		private readonly ConcurrentDictionary<FilenameInfo, MediaSource> _cachedMediaSources = new ConcurrentDictionary<FilenameInfo, MediaSource>();

		public IObservable<(IMediaCard mediaCard, IFile file)> MediaSideloadInstallations { get; }

		/// <summary>
		/// Matches names containing "co-v" followed by digits; it is tested against the lower-cased
		/// symbol in GetKeySymbolFromMediaSymbol.
		/// </summary>
		private static readonly Regex ConventionMediaRegex = new Regex(@"co-v\d+");


		/// <summary>
		/// Each dependency is optional; a null argument is resolved from the service locator
		/// instead.
		/// </summary>
		public SideloadingService(
			IFileStorage fileStorage = null,
			IPreferences preferences = null,
			IMepsUnit mepsUnit = null,
			IPublicationCollection publicationCollection = null,
			IJwpubInstallerService jwpubInstallerService = null,
			IMediaInstallerService mediaInstallerService = null,
			IMediaCollection mediaCollection = null,
			IPubMediaClient pubMediaClient = null,
			IMediatorClient mediator = null,
			IUIStringResolver<
				MediaSideloadAttemptResult,
				FilenameInfo> sideloadUIStringResolver = null
		)
		{
			_fileStorage = fileStorage ?? ServiceLocator.Current.GetInstance<IFileStorage>();
			_preferences = preferences ?? ServiceLocator.Current.GetInstance<IPreferences>();
			_mepsUnit = mepsUnit ?? ServiceLocator.Current.GetInstance<IMepsUnit>();
			_publicationCollection = publicationCollection ?? ServiceLocator.Current.GetInstance<IPublicationCollection>();
			_jwpubInstallerService = jwpubInstallerService ?? ServiceLocator.Current.GetInstance<IJwpubInstallerService>();
			_mediaInstallerService = mediaInstallerService ?? ServiceLocator.Current.GetInstance<IMediaInstallerService>();
			_mediaCollection = mediaCollection ?? ServiceLocator.Current.GetInstance<IMediaCollection>();
			_pubMediaClient = pubMediaClient ?? ServiceLocator.Current.GetInstance<IPubMediaClient>();
			_sideloadUiStringResolver = sideloadUIStringResolver ?? ServiceLocator.Current.GetInstance<IUIStringResolver<MediaSideloadAttemptResult, FilenameInfo>>();
			_mediator = mediator ?? ServiceLocator.Current.GetInstance<IMediatorClient>();

			// The factory receives the memoizing context as object; callers pass a
			// (languageSymbol, uiLanguageSymbol) tuple, which is cast back below, so any other
			// context type throws InvalidCastException.
			_cachedPubMediaBibleBooks =
				new MemoizingMRUCache<int, Task<IHttpRequestResult<IReadOnlyDictionary<Bradano.Meps.PubMedia.Query.FileFormat, IEnumerable<IMediaFile>>>>>(
                    (bookNum, languageInfo) =>
					{
						// With the gate locked, a completed task holding null is returned and
						// memoized for that key; callers read ?.Payload, so they see a null query.
						if (this.Gatekeeper().GetIsLocked("offline_mode_gate_locked"))
							{
								return Task.FromResult((IHttpRequestResult<IReadOnlyDictionary<Bradano.Meps.PubMedia.Query.FileFormat, IEnumerable<IMediaFile>>>)null);
							}

						var (languageSymbol, uiLanguageSymbol) = ((string, string))languageInfo;

						// Only video-format files are requested for the book.
						return _pubMediaClient.QueryBuilder
							.BuildForBibleBook("nwt", languageSymbol, uiLanguageSymbol, (uint)bookNum, Bradano.Meps.PubMedia.Query.FileFormat.Video)
							.GetMediaFilesAsync();
					},
					1);

			_cachedPubMediaPublications =
				new MemoizingMRUCache<IPublicationKey, Task<IHttpRequestResult<IReadOnlyDictionary<Bradano.Meps.PubMedia.Query.FileFormat, IEnumerable<IMediaFile>>>>>(
                    (pubKey, languageInfo) =>
					{
						if (this.Gatekeeper().GetIsLocked("offline_mode_gate_locked"))
							{
								return Task.FromResult((IHttpRequestResult<IReadOnlyDictionary<Bradano.Meps.PubMedia.Query.FileFormat, IEnumerable<IMediaFile>>>)null);
							}

						var (languageSymbol, uiLanguageSymbol) = ((string, string))languageInfo;

						// The issue tag number is passed as uint to the publication query, again
						// for video files only.
						return _pubMediaClient.QueryBuilder
							.BuildForPublication(pubKey.KeySymbol, languageSymbol, uiLanguageSymbol, (uint)pubKey.IssueTagNumber, Bradano.Meps.PubMedia.Query.FileFormat.Video)
							.GetMediaFilesAsync();
					},
					1);

			// Subscribers get the observable view only, so they cannot push values into the
			// subject.
			MediaSideloadInstallations = _mediaSideloadInstallationsSubject.AsObservable();
		}

		/// <summary>
		/// If the validation checks out, additionally returns the folder that represents
		/// where the file should be translated to.
		/// </summary>
		/// <param name="filename">The filename in full path form.</param>
		/// <returns>
		/// The error message to display to the user, if error. The
		/// media library path where the file should be sideloaded.
		/// </returns>
		async Task<Either<Uri, string>> IImportedFileValidator.ValidateAsync(string filename)
		{
			// Unparsable names return the string side holding null, whereas parsed but unsupported
			// names get a resolved FileFormatNotSupported message at the end.
			if (FilenameParser.TryParse(filename, out var filenameInfo))
			{
				if (filenameInfo.FileFormat == "jwpub")
				{
					// Jwpub packages go to a "Pending" subfolder of the publications folder;
					// InstallAsync later passes them to the jwpub installer.
					var localTemp = await _fileStorage.GetFolder(RenviniaFileStorage.PublicationsFolderPath).ConfigureAwait(false);
					return Either<Uri, string>.Create(new Uri(Path.Combine(localTemp.Path, "Pending")));
				}

				if (GetIsSupportedMediaFileFormat(filenameInfo))
				{
					var mediaKey = filenameInfo.ToMediaKey(_mepsUnit);

					// A null media key falls through to the FileFormatNotSupported message at the
					// end.
					if (mediaKey != null)
					{
						// FirstAsync takes the first preferred storage location the observable
						// emits.
						var storageLocation = await _fileStorage.GetPreferredStorageLocation(FileStorageLibrary.RenreRixMediaFiles, _preferences).FirstAsync();
						var storageLocationPath = storageLocation.Path;

						// If the file corresponds to a mediator media item, return
						// the path to the user-preferred storage location.
						var cachedMediatorItem = FindCachedMediatorItemAnyLanguage(mediaKey);
						// A mediator match in any locally available language takes priority over
						// the publication lookup, and the file goes straight under the storage
						// root.
						if (cachedMediatorItem != null)
						{
							_cachedMediaSources.TryAdd(filenameInfo, MediaSource.Mediator);
							return Either<Uri, string>.Create(new Uri(Path.Combine(storageLocationPath, filenameInfo.Filename)));
						}

						// Publication matches go into a "{KeySymbol}_{languageSymbol}" subfolder;
						// for example symbol "abc" and language symbol "E" give
						// root/abc_E/filename, and a missing key symbol gives root/_E/filename.
						var multimedia = await FindCorrespondingJwpubMultimediaAsync(mediaKey).ConfigureAwait(false);
						if (multimedia != null)
						{
							_cachedMediaSources.TryAdd(filenameInfo, MediaSource.Jwpub);
							return Either<Uri, string>.Create(new Uri(Path.Combine(
								storageLocationPath,
								$"{(multimedia.KeySymbol.HasValue ? (string)multimedia.KeySymbol.Value : null)}_{_mepsUnit.GetLanguage((int) multimedia.MepsLanguageIndex.Value).Symbol}",
								filenameInfo.Filename)));
						}
						else
						{
							// A supported video with a media key but no mediator or publication
							// match.
							return Either<Uri, string>.Create(_sideloadUiStringResolver.Resolve(
								MediaSideloadAttemptResult.CorrespondingJwpubNotInstalled,
								filenameInfo));
						}
					}
				}

				return Either<Uri, string>.Create(_sideloadUiStringResolver.Resolve(MediaSideloadAttemptResult.FileFormatNotSupported));
			}

			return Either<Uri, string>.Create((string)null);
		}

		/// <summary>
		/// Only files inside the temp area are deleted; any other file is left in place.
		/// </summary>
		internal static async Task EnsureNotTempFileAsync(IFile fileToCheck)
		{
			if (RenviniaFileStorage.IsTempFile(fileToCheck.Path))
			{
				await fileToCheck.Delete().ConfigureAwait(false);
			}
		}

		/// <summary>
		/// A .jwpub extension, checked case-insensitively, goes to the jwpub installer; other names
		/// must parse to a media key and are installed as video; anything else throws because the
		/// validator should have rejected it first.
		/// </summary>
		async Task<Either<Unit, string>> IImportedFileInstaller.InstallAsync(IFileData fileData)
		{
			var sideloaded = await _fileStorage.GetFile(fileData.Path).ConfigureAwait(false);

			if (Path.GetExtension(sideloaded.Path.ToLower()) == ".jwpub")
			{
				await _jwpubInstallerService.InstallAsync(sideloaded).ConfigureAwait(false);
			}
			else if (FilenameParser.TryParse(sideloaded.Name, out var filenameInfo) && filenameInfo.ToMediaKey(_mepsUnit) is MediaKey mediaKey)
			{
				IVideoFileMetadata fileMetadata = null;
				try
				{
					// Metadata is read through the imported file data's read-write stream, not
					// through the file looked up from storage.
					using (var fileStream = await fileData.OpenReadWriteAsync().ConfigureAwait(false))
					{
						fileMetadata = await MediaFiles.GetVideoFileMetadataAsync(fileStream, Path.GetFileName(fileData.Path)).ConfigureAwait(false);
					}
				}
				catch (Exception e)
				{
					// On a metadata read failure the install is skipped, the file is removed if it
					// is a temp file, and FileCorrupt is returned.
					this.Log().Error("Error retrieving video file metadata", e);
					await EnsureNotTempFileAsync(sideloaded).ConfigureAwait(false);

					return Either<Unit, string>.Create(_sideloadUiStringResolver.Resolve(
						MediaSideloadAttemptResult.FileCorrupt,
						filenameInfo));
				}

				// TryRemove both reads and clears the source recorded by ValidateAsync; if no
				// entry exists, source stays at the enum default.
				_cachedMediaSources.TryRemove(filenameInfo, out var source);
				var metadataToRegister = BuildFrom(filenameInfo, fileMetadata, source);

				var mediaCard = await _mediaInstallerService.InstallAsync(mediaKey, metadataToRegister, sideloaded).ConfigureAwait(false);

				// The notification fires after the install and before temp cleanup.
				_mediaSideloadInstallationsSubject.OnNext((mediaCard, sideloaded));
			}
			else
			{
				throw new InvalidOperationException(
					"Media file whose filename cannot be parsed to a media key should be caught by IImportedFileValidator. Check for unexpected rename");
			}

			// Runs for both the jwpub and video branches.
			await EnsureNotTempFileAsync(sideloaded).ConfigureAwait(false);

			return Either<Unit, string>.Create(Unit.Default);
		}

		public IObservable<MediaSideload> ProcessAsync(
			IReadOnlyList<IFile> sideloadCandidates,
			CancellationTokenSource cancellationTokenSource)
		{
			// Throws when the list is null, empty or holds a null element.
			Requires.NotNullEmptyOrNullElements(sideloadCandidates, nameof(sideloadCandidates));
			Requires.NotNull(cancellationTokenSource, nameof(cancellationTokenSource));

			// Generate creates one processing task per index and starts it when the index is
			// produced; cancellation is checked before each new index, so a running task is not
			// stopped.
			return Observable.Generate(
					initialState: 0,
					condition: (i) => !cancellationTokenSource.IsCancellationRequested && i < sideloadCandidates.Count,
					iterate: (i) => i + 1,
					resultSelector: async (i) =>
					{
						var sideloadCandidate = sideloadCandidates[i];

						// Each candidate goes through the full match-and-install chain in
						// ProcessInternalAsync, which leaves file cleanup to this caller.
						var sideloadResult = await ProcessInternalAsync(sideloadCandidate);

						// If the observer had to copy the file to its own temp location, the unneeded sideloadCandidate must be deleted.
						if (await sideloadCandidate.CheckExists().ConfigureAwait(false))
						{
							if (RenviniaFileStorage.IsTempFile(sideloadCandidate.Path))
							{
								await sideloadCandidate.Delete().ConfigureAwait(false);
							}
						}

						return sideloadResult;
					})
				.Concat()
				.Publish()
				.RefCount();
		}

		/// <summary>
		/// Installs a candidate as uncataloged publication video for the given multimedia, with no
		/// mediator lookup; the file's own key must equal mediaKeyToMatch.
		/// </summary>
		public async Task<MediaSideload> ProcessAsync(MediaKey mediaKeyToMatch,
			Multimedia multimediaDescriptor, IFile sideloadCandidate)
		{
			Requires.NotNull(multimediaDescriptor, nameof(multimediaDescriptor));
			Requires.NotNull(sideloadCandidate, nameof(sideloadCandidate));

			var filename = sideloadCandidate.Name;

			MediaSideload sideloadResult = null;

			if (FilenameParser.TryParse(filename, out var filenameInfo))
			{
				if (!GetIsSupportedMediaFileFormat(filenameInfo))
				{
					sideloadResult = new MediaSideload(MediaSideloadAttemptResult.FileFormatNotSupported, filename, null, null);
				}
				else if (!(filenameInfo.ToMediaKey(_mepsUnit)?.Equals(mediaKeyToMatch) ?? false))
				{
					sideloadResult = new MediaSideload(MediaSideloadAttemptResult.FileNotValid, filename, null, null);
				}
				else
				{
					IVideoFileMetadata fileMetadata = null;

					try
					{
						using (var fileStream = await sideloadCandidate.OpenRead().ConfigureAwait(false))
						{
							fileMetadata = await MediaFiles.GetVideoFileMetadataAsync(fileStream, sideloadCandidate.Name).ConfigureAwait(false)
							?? throw new InvalidDataException("Not a video: " + sideloadCandidate.Name);
						}
					}
					catch (Exception e)
					{
						this.Log().Error("Error retrieving video file metadata", e);
						// A failed candidate is deleted whether or not it is a temp file, and the
						// result carries no filename.
						await sideloadCandidate.Delete().ConfigureAwait(false);
						sideloadResult = new MediaSideload(MediaSideloadAttemptResult.FileNotValid, null, null, null);
					}
					
					if (sideloadResult == null)
					{
						var mediaCard = await InstallUncatalogedVideoAsync(filenameInfo, sideloadCandidate, mediaKeyToMatch, multimediaDescriptor, fileMetadata).ConfigureAwait(false);

						// The notification carries the installed file at the card's path rather
						// than the original candidate.
						var installedFile = await _fileStorage.GetFile(mediaCard.FilePath).ConfigureAwait(false);
						
						_mediaSideloadInstallationsSubject.OnNext((mediaCard, installedFile));

						sideloadResult = new MediaSideload(MediaSideloadAttemptResult.SuccessfullySideloaded, filename, fileMetadata, mediaCard);	
					}
				}
			}
			else
			{
				sideloadResult = new MediaSideload(MediaSideloadAttemptResult.FileNotValid, filename, null, null);
			}

			// Cleanup runs for every outcome; CheckExists covers a candidate already deleted in
			// the catch block or moved by the installer.
			if (await sideloadCandidate.CheckExists().ConfigureAwait(false) && RenviniaFileStorage.IsTempFile(sideloadCandidate.Path))
			{
				await sideloadCandidate.Delete().ConfigureAwait(false);
			}

			return sideloadResult;
		}

		/// <summary>
		/// Tries the checks in this order: parse, format, media key, metadata read, mediator item
		/// in any local language, publication multimedia; if none matches, it reports
		/// CorrespondingJwpubNotInstalled. It never deletes files itself.
		/// </summary>
		private async Task<MediaSideload> ProcessInternalAsync(IFile sideloadCandidate)
		{
			var filename = sideloadCandidate.Name;

			MediaSideload sideloadResult = null;

			if (FilenameParser.TryParse(filename, out var filenameInfo))
			{
				if (!GetIsSupportedMediaFileFormat(filenameInfo))
				{
					sideloadResult = new MediaSideload(MediaSideloadAttemptResult.FileFormatNotSupported, filename, null, null);
				}
				else
				{
					var mediaKey = filenameInfo.ToMediaKey(_mepsUnit);
					if (mediaKey == null)
					{
						return new MediaSideload(MediaSideloadAttemptResult.FileNotValid, filename, null, null);
					}
					
					IVideoFileMetadata fileMetadata = null;

					try
					{
						using (var fileStream = await sideloadCandidate.OpenRead().ConfigureAwait(false))
						{
							fileMetadata = await MediaFiles.GetVideoFileMetadataAsync(fileStream, sideloadCandidate.Name).ConfigureAwait(false)
							?? throw new InvalidDataException("Not a video: " + sideloadCandidate.Name);
						}
					}
					catch
					{
						return new MediaSideload(MediaSideloadAttemptResult.FileNotValid, filename, null, null);
					}
					
					var cachedMediatorItem = FindCachedMediatorItemAnyLanguage(mediaKey);
					if (cachedMediatorItem != null)
					{
						// The existing card is looked up before installing, because after the
						// install a card would always be found.
						var prevInstalledMedia = await _mediaCollection.GetMediaCardAsync(mediaKey).ConfigureAwait(false);
						var hasMediaInstallBeenOverwritten = prevInstalledMedia != null;

						var mediaCard = await InstallMediatorVideoAsync(filenameInfo, sideloadCandidate, mediaKey, cachedMediatorItem, fileMetadata).ConfigureAwait(false);
						
						var installedFile = await _fileStorage.GetFile(mediaCard.FilePath).ConfigureAwait(false);
						
						// Replacing an existing installation returns
						// PreviousInstallationOverwritten and sends no notification; only new
						// installs are announced.
						if (hasMediaInstallBeenOverwritten)
						{
							sideloadResult = new MediaSideload(MediaSideloadAttemptResult.PreviousInstallationOverwritten,
								filename, fileMetadata, mediaCard);
						}
						else
						{
							_mediaSideloadInstallationsSubject.OnNext((mediaCard, installedFile));
							sideloadResult = new MediaSideload(MediaSideloadAttemptResult.SuccessfullySideloaded, filename, fileMetadata, mediaCard);
						}
					}
					else
					{
						var multimedia = await FindCorrespondingJwpubMultimediaAsync(mediaKey).ConfigureAwait(false);
						if (multimedia != null)
						{
							var mediaCard = await InstallUncatalogedVideoAsync(filenameInfo, sideloadCandidate, mediaKey, multimedia, fileMetadata).ConfigureAwait(false);

							var installedFile = await _fileStorage.GetFile(mediaCard.FilePath).ConfigureAwait(false);
							
							_mediaSideloadInstallationsSubject.OnNext((mediaCard, installedFile));
							sideloadResult = new MediaSideload(MediaSideloadAttemptResult.SuccessfullySideloaded, filename, fileMetadata, mediaCard);
						}
						else
						{
							sideloadResult = new MediaSideload(MediaSideloadAttemptResult.CorrespondingJwpubNotInstalled, filename, null, null);
						}
					}
				}
			}
			else
			{
				sideloadResult = new MediaSideload(MediaSideloadAttemptResult.FileNotValid, filename, null, null);
			}

			return sideloadResult;
		}

		/// <summary>
		/// The filename's media key must equal the mediator item's key, and the candidate is then
		/// installed as that mediator video; the local function allows early returns while the temp
		/// cleanup below still runs for every outcome.
		/// </summary>
		public async Task<MediaSideload> ProcessAsync(IMediaItem mediatorItem, IFile sideloadCandidate)
		{
			Requires.NotNull(mediatorItem, nameof(mediatorItem));
			Requires.NotNull(sideloadCandidate, nameof(sideloadCandidate));

			var filename = sideloadCandidate.Name;

			MediaSideload sideloadResult = await ProcessInternalAsync();

			async Task<MediaSideload> ProcessInternalAsync()
			{
				if (!FilenameParser.TryParse(filename, out var filenameInfo))
				{
					return new MediaSideload(MediaSideloadAttemptResult.FileNotValid, filename, null, null);
				}

				if (!GetIsSupportedMediaFileFormat(filenameInfo))
				{
					return new MediaSideload(MediaSideloadAttemptResult.FileFormatNotSupported, filename, null, null);
				}

				var mediaKey = filenameInfo.ToMediaKey(_mepsUnit);
				var itemMediaKey = (MediaKey)mediatorItem.ToMediaKey(_mepsUnit);
				// A key mismatch counts as an invalid file rather than an unsupported format.
				if (!mediaKey.Equals(itemMediaKey))
				{
					return new MediaSideload(MediaSideloadAttemptResult.FileNotValid, filename, null, null);
				}
				
				IVideoFileMetadata fileMetadata = null;

				try
				{
					using (var fileStream = await sideloadCandidate.OpenRead().ConfigureAwait(false))
					{
						fileMetadata = await MediaFiles.GetVideoFileMetadataAsync(fileStream, sideloadCandidate.Name).ConfigureAwait(false)
						?? throw new InvalidDataException("Not a video: " + sideloadCandidate.Name);
					}
				}
				catch
				{
					// A metadata read failure returns FileNotValid with no filename, unlike the
					// other invalid-file results here.
					return new MediaSideload(MediaSideloadAttemptResult.FileNotValid, null, null, null);
				}
				
				// As in ProcessInternalAsync, the existing card is checked before installing, so
				// an overwrite can be detected.
				var prevInstalledMedia = await _mediaCollection.GetMediaCardAsync(itemMediaKey).ConfigureAwait(false);
				var hasMediaInstallBeenOverwritten = prevInstalledMedia != null;

				var mediaCard = await InstallMediatorVideoAsync(filenameInfo, sideloadCandidate, itemMediaKey, mediatorItem, fileMetadata).ConfigureAwait(false);
				
				var installedFile = await _fileStorage.GetFile(mediaCard.FilePath).ConfigureAwait(false);
				
				if (hasMediaInstallBeenOverwritten)
				{
					return new MediaSideload(MediaSideloadAttemptResult.PreviousInstallationOverwritten,
						filename, fileMetadata, mediaCard);
				}

				_mediaSideloadInstallationsSubject.OnNext((mediaCard, installedFile));
				return  new MediaSideload(MediaSideloadAttemptResult.SuccessfullySideloaded, filename, fileMetadata, mediaCard);
			}

			if (RenviniaFileStorage.IsTempFile(sideloadCandidate.Path))
			{
				await sideloadCandidate.Delete().ConfigureAwait(false);
			}

			return sideloadResult;
		}

		/// <summary>
		/// Searches every available storage location's library root for an mp4 or m4v whose parsed
		/// key equals mediaKey, then reads its metadata, installs it with mediator-derived metadata
		/// and announces it. If nothing is found it returns NotFoundOnDisk; any failure after a
		/// match returns FileNotValid.
		/// </summary>
		public async Task<MediaSideload> FindMediatorMultimediaFileAsync(MediaKey mediaKey, IMediaItem mediatorItem)
		{
			mediaKey = mediaKey ?? throw new ArgumentNullException(nameof(mediaKey));

			// The pipeline below writes these captured variables; the Where predicate sets
			// matchFilenameInfo for each file it tests, and FirstOrDefaultAsync stops at the first
			// match, so it ends up holding that match's info.
			FilenameInfo matchFilenameInfo = null;
			IVideoFileMetadata fileMetadata = null;

			string GetSearchPattern()
			{
				if (!string.IsNullOrEmpty(mediaKey.KeySymbol))
				{
					// For example key symbol "abc" with language symbol "E" gives "abc_E*",
					// document id 1234 gives "1234_E*", and an unknown language gives "abc_*".
					return $"{mediaKey.KeySymbol}_{_mepsUnit.GetLanguage(mediaKey.MepsLanguage)?.Symbol ?? string.Empty}*";
				}

				return $"{mediaKey.MepsDocumentId}_{_mepsUnit.GetLanguage(mediaKey.MepsLanguage)?.Symbol ?? string.Empty}*";
			}

			// Locations are turned into library roots in order through Concat, and missing roots
			// are dropped before searching.
			return await _fileStorage.GetAvailableStorageLocations(FileStorageLibrary.RenreRixMediaFiles)
				.FirstAsync()
				.SelectMany(locations => locations.Select(location => GetRenreRixRootAsync(location)))
				.Concat()
				.Where(renviniaRoot => renviniaRoot != null)
				.SelectMany(renviniaRoot => renviniaRoot.Search(GetSearchPattern(), new[] { ".mp4", ".m4v" }))
				.Where(file => FilenameParser.TryParse(file.Name, out matchFilenameInfo) && matchFilenameInfo.ToMediaKey(_mepsUnit).Equals(mediaKey))
				.FirstOrDefaultAsync()
				.Select(match => match != null
					? Observable.Using(
						() => match.OpenRead(),
						openFile => Observable
							.FromAsync(async () =>
							{
								using (var stream = await openFile.ConfigureAwait(false))
								{
									return await MediaFiles.GetVideoFileMetadataAsync(stream, match.Name).ConfigureAwait(false);
								}
							})
							.Do(fileMeta => fileMetadata = fileMeta)
							.Select(_ => BuildFrom(matchFilenameInfo, mediatorItem, fileMetadata))
							.SelectMany(metadata => _mediaInstallerService.InstallAsync(mediaKey, metadata, match))
							.Do(mediaCard => _mediaSideloadInstallationsSubject.OnNext((mediaCard, match)))
							.Select(mediaCard => new MediaSideload(MediaSideloadAttemptResult.SuccessfullySideloaded, match.Name, fileMetadata, mediaCard))
							.Catch(Observable.Return(new MediaSideload(MediaSideloadAttemptResult.FileNotValid, null, null, null))))
					: Observable.Return(new MediaSideload(MediaSideloadAttemptResult.NotFoundOnDisk, null, null, null)))
				.Concat();
		}

		/// <summary>
		/// Installs under the mediator item's key but with the language taken from the file's key,
		/// so a mediator item found in another language is installed for the file's language. Only
		/// video keys are accepted.
		/// </summary>
		async Task<IMediaCard> InstallMediatorVideoAsync(
			FilenameInfo filenameInfo,
			IFile sideloadCandidate,
			MediaKey fileDerivedMediaKey,
			IMediaItem mediatorItem,
			IVideoFileMetadata fileMetadata)
		{
			Requires.Argument(fileDerivedMediaKey.MediaType == Bradano.RenreRix.Meps.JWMedia.MediaType.Video, nameof(fileDerivedMediaKey.MediaType), "This method is for video only");

			var mediatorMediaKey = mediatorItem.ToMediaKey(_mepsUnit);
			mediatorMediaKey.MepsLanguage = fileDerivedMediaKey.MepsLanguage;

			return await _mediaInstallerService.InstallAsync((MediaKey)mediatorMediaKey, BuildFrom(filenameInfo, mediatorItem, fileMetadata), sideloadCandidate).ConfigureAwait(false);
		}

		/// <summary>
		/// With a Bible book number above 0 the book query is used, otherwise the publication
		/// query. Among the returned video files it picks the one whose size equals the candidate's
		/// and uses its metadata, stamping the latest modified time across all returned files; when
		/// there is no size match it builds metadata from the file alone.
		/// </summary>
		async Task<VideoMetadata> BuildPubSourcedVideoMetadata(
			FilenameInfo filenameInfo,
			IFile sideloadCandidate,
			MediaKey fileDerivedMediaKey,
			IVideoFileMetadata fileMetadata)
		{
			VideoMetadata metadataToRegister = null;
			DateTimeOffset? pubMediaModifiedDateTime = null;
			var bookNum = filenameInfo.BibleBookNum;
			// The caches key on book number or publication key alone; the language tuple reaches
			// the factory only on a cache miss.
			var query = bookNum > 0
				? (await this._cachedPubMediaBibleBooks
					.Get(bookNum, (filenameInfo.LangCode, this._mepsUnit.GetBestUiLanguage(CultureInfo.CurrentUICulture).Symbol))
					.ConfigureAwait(false))?.Payload
				: (await this._cachedPubMediaPublications
					.Get(new Bradano.RenreRix.Meps.JWPub.PublicationKey(
						fileDerivedMediaKey.MepsLanguage,
						fileDerivedMediaKey.KeySymbol,
						fileDerivedMediaKey.IssueTagNumber), (filenameInfo.LangCode, this._mepsUnit.GetBestUiLanguage(CultureInfo.CurrentUICulture).Symbol))
					.ConfigureAwait(false))?.Payload;

			// Notice that, in either case, query may be null.
			var meta = query?[Bradano.Meps.PubMedia.Query.FileFormat.Video];

			if (meta != null)
			{
				// Find the file whose FileSize matches that which was installed.
				var actualFileSize = await sideloadCandidate.GetLength().ConfigureAwait(false);
				// For example, returned sizes 100 and 200 with a 200-byte candidate select the
				// second entry.
				var installed = meta.FirstOrDefault(m => m.FileSize == actualFileSize);

				if (installed != null)
				{
					metadataToRegister = installed.ToVideoMetadata();
					metadataToRegister.Source = MediaSource.Jwpub;

					// Get the latest modified date of the videos with the passes language and format, regardless of the file size.
					pubMediaModifiedDateTime = meta.OrderByDescending(m => m.File.ModifiedDateTime).FirstOrDefault()?.File.ModifiedDateTime;
				}
			}

			// If there was no PubMedia metadata associated with this file, rely only on the file-retrieved metadata.
			if (metadataToRegister == null)
			{
				metadataToRegister = BuildFrom(filenameInfo, fileMetadata, MediaSource.Jwpub);
			}

			// Always overwritten, so it is null when no size match was found.
			metadataToRegister.ModifiedDateTime = pubMediaModifiedDateTime;
			return metadataToRegister;
		}

		/// <summary>
		/// Takes metadata from the filename, the publication's multimedia record and the file: size
		/// from the file's length, title and MIME type from the multimedia, Track -1 when the name
		/// has no track; resolution 720 gives label "720p".
		/// </summary>
		async Task<IMediaCard> InstallUncatalogedVideoAsync(
			FilenameInfo filenameInfo,
			IFile sideloadCandidate,
			MediaKey mediaKey,
			Multimedia videoMultimedia,
			IVideoFileMetadata fileMetadata)
		{
			var length = await sideloadCandidate.GetLength().ConfigureAwait(false);

			var metadataToRegister = new VideoMetadata
			{
				FileSize = length,
				Label = $"{filenameInfo.Resolution}p",
				MimeType = videoMultimedia.MimeType,
				Source = MediaSource.Jwpub,
				SpecialtyDescription = filenameInfo.Specialty,
				Title = videoMultimedia.Label,
				BookNumber = filenameInfo.BibleBookNum,
				Track = filenameInfo.TrackNum ?? -1,
				FrameHeight = fileMetadata.FrameHeight,
				Duration = fileMetadata.Duration.TotalSeconds
			};

			return await _mediaInstallerService.InstallAsync(mediaKey, metadataToRegister, sideloadCandidate).ConfigureAwait(false);
		}

		async Task<Multimedia> FindCorrespondingJwpubMultimediaAsync(MediaKey mediaKey)
		{
			var keySymbol = mediaKey.KeySymbol;
			var mepsLanguage = mediaKey.MepsLanguage;
			var docId = mediaKey.MepsDocumentId;

			IPublicationCard pubCardToQuery = null;

			// A nonzero document id chooses among the publications containing that document;
			// otherwise the publication is looked up by symbol, language and issue.
			if (docId != 0)
			{
				// Search all publications which contain the document
				var docAppearances = await _publicationCollection.GetPublicationCardsContainingDocumentAsync(docId).ConfigureAwait(false);

				if (!docAppearances.Any())
				{
					return null;
				}

				// If songbook, search for a pubcard with the proper pub symbol, because songbooks
				// can share document IDs with other songbooks
				if (mediaKey.MepsLanguage != -1)
				{
					if (MediaKey.SongbookSymbols.Contains(keySymbol))
					{
						var songbookPubCard = docAppearances.FirstOrDefault(q => q.PublicationKey.KeySymbol == keySymbol && q.PublicationKey.MepsLanguage == mepsLanguage);
						if (songbookPubCard != null)
						{
							pubCardToQuery = songbookPubCard;
						}
					}
					else
					{
						// If the doc ID was found in a publication of the same language, return the path to that publication.
						var pubCardWithMatchingLanguage = docAppearances.FirstOrDefault(q => q.PublicationKey.MepsLanguage == mediaKey.MepsLanguage);
						if (pubCardWithMatchingLanguage != null)
						{
							pubCardToQuery = pubCardWithMatchingLanguage;
						}
					}
				}
				else
				{
					pubCardToQuery = docAppearances.FirstOrDefault();
				}
			}
			else
			{
				// A media symbol is mapped to a publication symbol before the lookup; see
				// GetKeySymbolFromMediaSymbol.
				var symbolForPubCollectionQuery = GetKeySymbolFromMediaSymbol(keySymbol);
				var pubCardQueried = new PublicationKey(mepsLanguage, symbolForPubCollectionQuery, mediaKey.IssueTagNumber);
				var pubCardFound = await _publicationCollection.GetPublicationCardAsync(pubCardQueried).ConfigureAwait(false);

				// On a miss a single trailing 'v' is dropped and the lookup retried; for example
				// "abcv" retries as "abc", and the length check leaves two-letter symbols
				// untouched.
				if (pubCardFound == null && symbolForPubCollectionQuery.Length > 2 && symbolForPubCollectionQuery[symbolForPubCollectionQuery.Length - 1] == 'v')
				{
					symbolForPubCollectionQuery = symbolForPubCollectionQuery.Substring(0, symbolForPubCollectionQuery.Length - 1);
					pubCardQueried = new PublicationKey(mepsLanguage, symbolForPubCollectionQuery, mediaKey.IssueTagNumber);
					pubCardFound = await _publicationCollection.GetPublicationCardAsync(pubCardQueried).ConfigureAwait(false);
				}

				if (pubCardFound != null)
				{
					pubCardToQuery = pubCardFound;
				}
			}

			if (pubCardToQuery != null)
			{
				var pubQuery = await _publicationCollection.OpenPublicationAsync(pubCardToQuery.PublicationKey).ConfigureAwait(false);
				// The multimedia record matching the key comes from the opened publication; when
				// no publication card was chosen the method returns null.
				return pubQuery.FindMultimedia(mediaKey);
			}

			return null;
		}

		/// <summary>
		/// "nwtsv" matches regardless of case; names matching ConventionMediaRegex have every v or
		/// V replaced, so "co-v25" becomes "co-mmf25". A null symbol throws at ToLower.
		/// </summary>
		internal static string GetKeySymbolFromMediaSymbol(string symbol)
		{
			if (string.Equals(symbol, "nwtsv", StringComparison.OrdinalIgnoreCase))
			{
				return "nwtsty";
			}

			if (ConventionMediaRegex.IsMatch(symbol.ToLower()))
			{
				return symbol.Replace("v", "mmf").Replace("V", "mmf");
			}

			return symbol;
		}

		/// <summary>
		/// Takes the first multimedia with a file path as a sample, searches per-publication
		/// folders, or whole library roots for songbooks, for matching mp4 or m4v files, and pairs
		/// each found file with a multimedia record by name pattern. Each pair is installed
		/// concurrently; per-file failures are logged and skipped, and no files are deleted.
		/// </summary>
		public async Task FindJwpubMultimediaDocumentFilesAsync(IEnumerable<Multimedia> notInstalledMultimedia)
		{
			Requires.NotNullEmptyOrNullElements(notInstalledMultimedia, nameof(notInstalledMultimedia));
			var sampleFilePath = notInstalledMultimedia.FirstOrDefault(mm => !string.IsNullOrWhiteSpace(mm.FilePath))?.FilePath;
			if (sampleFilePath == null || !FilenameParser.TryParse(sampleFilePath, out var sampleFilenameInfo))
			{
				this.Log().Info("Sample file name did not meet jw.org spec. Sideload logic depends on names adhering to the jw.org spec.");
				return;
			}

			var renviniaRoots = await _fileStorage.GetAvailableStorageLocations(FileStorageLibrary.RenreRixMediaFiles).FirstAsync();
			var pubRoots = await Task.WhenAll(KeySymbolExtensions.IsSongbookKeySymbol(sampleFilenameInfo.PubSymbol)
					? renviniaRoots.Select(folder => GetRenreRixRootAsync(folder))
					: renviniaRoots.Select(folder => GetPubRootAsync(folder, sampleFilenameInfo)))
				.ConfigureAwait(false);

			// ToList runs the folder searches once; the pairing with multimedia records runs
			// lazily when the tasks are created below.
			var candidates = pubRoots
				.Where(pubRoot => pubRoot != null)
				.SelectMany(pubRoot => pubRoot
					.Search(
						GetPublicationSearchPattern(notInstalledMultimedia.FirstOrDefault(mm => !string.IsNullOrEmpty(mm.FilePath)).FilePath),
						new[] { ".mp4", ".m4v" })
					.ToEnumerable())
				.DistinctBy(file => file.Name)
				.ToList()
				.Select(candidate => (file: candidate, multimedia: notInstalledMultimedia
					.FirstOrDefault(mm => !string.IsNullOrEmpty(mm.FilePath) && GetFilenameMatchPattern(mm.FilePath).ToLower() == GetFilenameMatchPattern(candidate.Name).ToLower())))
				.Where(candidate => candidate.multimedia != null);

			await Task.WhenAll(candidates.Select(candidate => Task.Run(async () =>
			{
				var file = candidate.file;

				IVideoFileMetadata fileMetadata;
				try
				{
					using (var fileStream = await file.OpenRead().ConfigureAwait(false))
					{
						fileMetadata = await MediaFiles.GetVideoFileMetadataAsync(fileStream, file.Name).ConfigureAwait(false);
					}
				}
				catch (Exception e)
				{
					this.Log().Error("Error retrieving video file metadata", e);
					return;
				}

				if (!FilenameParser.TryParse(file.Name, out var filenameInfo))
				{
					this.Log().Error($"Error parsing FilenameInfo from file: {file.Path}");
					return;
				}

				var mediaKey = filenameInfo.ToMediaKey(_mepsUnit);
				if (mediaKey == null)
				{
					return;
				}

				// Metadata comes from PubMedia when a size match exists, otherwise from the file.
				var videoMetadata = await BuildPubSourcedVideoMetadata(filenameInfo, file, mediaKey, fileMetadata).ConfigureAwait(false);

				var installedMediaCard = await _mediaInstallerService.InstallAsync(mediaKey, videoMetadata, file).ConfigureAwait(false);
				_mediaSideloadInstallationsSubject.OnNext((installedMediaCard, file));
			}))).ConfigureAwait(false);
		}

		/// <summary>
		/// Drops the last two underscore parts; "abc_E_05_r720P.mp4" gives "abc_E*", and a name
		/// with no underscores gives "*".
		/// </summary>
		internal static string GetPublicationSearchPattern(string filename)
		{
			var parts = filename.Split('_');
			return string.Join("_", parts.Take(parts.Length - 2)) + "*";
		}

		/// <summary>
		/// Drops only the last underscore part; "abc_E_05_r720P.mp4" gives "abc_E_05*", so names
		/// that differ only in their final segment match the same record.
		/// </summary>
		internal static string GetFilenameMatchPattern(string filename)
		{
			var parts = filename.Split('_');
			return string.Join("_", parts.Take(parts.Length - 1)) + "*";
		}

		/// <summary>
		/// Tries each locally available mediator language in the order returned; the lazy
		/// FirstOrDefault stops at the first item found.
		/// </summary>
		IMediaItem FindCachedMediatorItemAnyLanguage(MediaKey mediaKey)
		{
			var localLanguages = _mediator.GetLocallyAvailableLanguages();

			return localLanguages
				.Select(mediatorLanguage => FindMediatorItem(mediaKey, mediatorLanguage.Symbol))
				.FirstOrDefault(mediatorItem => mediatorItem != null);
		}

		/// <summary>
		/// Maps the key to mediator query terms: a video key maps to mediator Video and any other
		/// type to Audio, document id 0 becomes null, track -1 becomes null, and the language is
		/// the given symbol or else the key's language.
		/// </summary>
		IMediaItem FindMediatorItem(MediaKey mediaKey, string languageSymbol = null)
		{
			var mediaType = mediaKey.MediaType == Bradano.RenreRix.Meps.JWMedia.MediaType.Video ? Bradano.Meps.Mediator.Entity.MediaType.Video : Bradano.Meps.Mediator.Entity.MediaType.Audio;
			var mepsLanguageSymbol = languageSymbol ?? _mepsUnit.GetLanguage(mediaKey.MepsLanguage).Symbol;
			var pubSymbol = mediaKey.KeySymbol;
			var pubMepsDocumentId = mediaKey.MepsDocumentId == default(int) ? (int?) null : mediaKey.MepsDocumentId;
			var issueDate = mediaKey.GetMediatorIssueDate();
			var track = mediaKey.Track == -1 ? (int?) null : mediaKey.Track;

			#pragma warning disable 618
			return _mediator.FindLocalMediaItem(mediaType,
				languageSymbol: mepsLanguageSymbol,
				pubSymbol: pubSymbol,
				documentId: pubMepsDocumentId,
				issueDate: issueDate,
				track: track);
			#pragma warning restore 618
		}

		/// <summary>
		/// Callers drop null results, so a missing location is skipped rather than failing the
		/// search.
		/// </summary>
		static async Task<IFolder> GetRenreRixRootAsync(IFolder storageLocation)
		{
			if (!await storageLocation.CheckExists().ConfigureAwait(false))
			{
				return null;
			}

			// A storage location may already be the library root; otherwise the root is its
			// "RenreRix" subfolder. A missing location gives null.
			return storageLocation.Name == "RenreRix"
				? storageLocation
				: await storageLocation.GetFolder("RenreRix").ConfigureAwait(false);
		}

		/// <summary>
		/// Folder name is "{PubSymbol}_{LangCode}", followed by "_" and the issue tag after
		/// TrimSuperfluousZeros when the issue is nonzero; issue 0 gives just "abc_E".
		/// </summary>
		static async Task<IFolder> GetPubRootAsync(IFolder storageLocation, FilenameInfo filenameInfo)
		{
			var renviniaRoot = await GetRenreRixRootAsync(storageLocation).ConfigureAwait(false);
			if (renviniaRoot != null)
			{
				var issueTagPath = filenameInfo.IssueTagNumber == 0 ? string.Empty : $"_{filenameInfo.IssueTagNumber.ToString().TrimSuperfluousZeros()}";
				return await renviniaRoot.GetFolder($"{filenameInfo.PubSymbol}_{filenameInfo.LangCode}{issueTagPath}").ConfigureAwait(false);
			}

			return null;
		}

		/// <summary>
		/// Compared case-sensitively against the lower-case "m4v" and "mp4".
		/// </summary>
		static bool GetIsSupportedMediaFileFormat(FilenameInfo filenameInfo)
		{
			var fileFormat = filenameInfo.FileFormat;
			return fileFormat == "m4v" || fileFormat == "mp4";
		}

		/// <summary>
		/// Consumes (but does not take ownership) of <paramref name="fileMetadata"/>
		/// </summary>
		static VideoMetadata BuildFrom(FilenameInfo filenameInfo, IVideoFileMetadata fileMetadata, MediaSource source)
		{
			var fileExtension = Path.GetExtension(filenameInfo.Filename).ToLower();
			var mimeType = fileExtension switch
			{
				".mp4" => "video/mp4",
				".m4v" => "video/x-m4v",
				_ => throw new NotSupportedException(fileExtension)
			};

			return new VideoMetadata
			{
				MimeType = mimeType,
				Label = $"{filenameInfo.Resolution}p",
				SpecialtyDescription = filenameInfo.Specialty,
				BookNumber = filenameInfo.BibleBookNum,
				FrameHeight = fileMetadata.FrameHeight,
				Duration = fileMetadata.Duration.TotalSeconds,
				Source = source,
				Title = fileMetadata.Title,
				FileSize = fileMetadata.FileSize,
				Track = filenameInfo.TrackNum ?? default
			};
		}

		/// <summary>
		/// The extension is matched as it stands, without lower-casing. Duration, title, track,
		/// first-published date and first checksum come from the mediator item; frame height and
		/// size come from the file.
		/// </summary>
		static VideoMetadata BuildFrom(FilenameInfo filenameInfo, IMediaItem mediatorItem, IVideoFileMetadata fileMetadata)
		{
			var fileExtension = Path.GetExtension(filenameInfo.Filename);
			var mimeType = fileExtension switch
			{
				".mp4" => "video/mp4",
				".m4v" => "video/x-m4v",
				_ => throw new NotSupportedException(fileExtension)
			};

			return new VideoMetadata
			{
				MimeType = mimeType,
				Label = $"{filenameInfo.Resolution}p",
				BookNumber = filenameInfo.BibleBookNum,
				FrameHeight = fileMetadata.FrameHeight,
				Duration = mediatorItem.Duration,
				Source = MediaSource.Mediator,
				Title = mediatorItem.Title,
				FileSize = fileMetadata.FileSize,
				Track = mediatorItem.Track ?? default,
				ModifiedDateTime = mediatorItem.FirstPublished,
				Checksum = mediatorItem.Checksums.FirstOrDefault()
			};
		}
	}
}
