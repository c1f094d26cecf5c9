namespace Bradano.RenreRix.Services.Meps.JWMedia
{
	using Extensions;
	using IO;
	using RenreRix.Meps.JWMedia;
	using RenreRix.Meps.JWPub;
	using RenreRix.Meps.Metrics;
	using RenreRix.Meps.Unit;
	using RenreRix.Meps.Utility;
	using Meps.JWMedia;
	using Splat;
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Reactive.Linq;
	using System.Threading.Tasks;
	using CommonServiceLocator;
	using Validation;
	using Bradano.Meps.XPlat.IO;
	using Xamarin.Essentials.Interfaces;

	/// <summary>
	/// Installs media files into the preferred storage location and keeps the media collection
	/// registration in step with what is on disk.
	/// </summary>
	public class MediaInstallerService : IMediaInstallerService, IEnableLogger
	{
		private readonly IMediaCollection _mediaCollection;
		private readonly IPopularityContest _popularityContest;
		private readonly IMepsUnit _mepsUnit;
		private readonly IFileStorage _fileStorage;
		private readonly IPreferences _preferences;

		internal MediaInstallerService(
			IMediaCollection mediaCollection = null,
			IMepsUnit mepsUnit = null,
			IPopularityContest popularityContest = null,
			IFileStorage fileStorage = null,
			IPreferences preferences = null)
		{
			// Fallback onto the service locator if an override is not provided
			_mediaCollection = mediaCollection ?? ServiceLocator.Current.GetInstance<IMediaCollection>();
			_mepsUnit = mepsUnit ?? ServiceLocator.Current.GetInstance<IMepsUnit>();
			_popularityContest = popularityContest ?? ServiceLocator.Current.GetInstance<IPopularityContest>();
			_fileStorage = fileStorage ?? ServiceLocator.Current.GetInstance<IFileStorage>();
			_preferences = preferences ?? ServiceLocator.Current.GetInstance<IPreferences>();
		}

		/// <summary>
		/// Caches the media asset into the application's cache or data directory as appropriate
		/// and registers it into the application's media collection
		/// </summary>
		/// <param name="mediaKey">The media key that describes the media that is being registered.</param>
		/// <param name="mediaMetadata">The media metadata that will be stored for the media</param>
		/// <param name="pendingFile">The file that will either imported and registered or deleted depending on import requirements. Also determines
		///     the local cached name that the media will have</param>
		/// <returns>
		/// Returns the MediaCard if the import and registration was successful. If this method returns
		/// null for an asynchronous media download (like a Youtube video), then this is not an error condition.
		/// It only signals that the content cannot be registered at this time but will be once it has been downloaded.
		/// </returns>
		public async Task<IMediaCard?> InstallAsync(MediaKey mediaKey, IMediaMetadata mediaMetadata, IFile pendingFile)
		{
			MediaSource source = mediaMetadata.Source;

			// Ensure arguments are valid
			Requires.NotNull(mediaKey, nameof(mediaKey));
			Requires.NotNull(mediaMetadata, nameof(mediaMetadata));
			Requires.NotNull(pendingFile, nameof(pendingFile));
			Requires.Argument(source != MediaSource.Unknown, nameof(source), "Source must be JwPub or Mediator");

			FileStorageLibrary libraryType;

			// Only audio and video map to a storage library; any other media type throws before
			// anything is copied.
			switch (mediaKey.MediaType)
			{
				case MediaType.Audio:
					libraryType = FileStorageLibrary.Audio;
					break;

				case MediaType.Video:
					libraryType = FileStorageLibrary.Video;
					break;

				default:
					throw new NotSupportedException($"Need to add support for interacting with {mediaKey.MediaType} file system libraries.");
			}

			// If this media source is PubMedia or if the MediaKey represents songbook
			// content then we don't want to store the media in a topical subfolder.
			// Otherwise updates are stored in a topical subfolder to help keep the media
			// directory organized.
			string? optionalNestedFolderName = mediaMetadata.Source == MediaSource.JwPubMedia || mediaKey.IsSongbook() ? null : mediaKey.GetDestinationFolder(_mepsUnit);

			// We want to avoid copying the file over with a saved name requested. 
			// At the moment the CollisionOption is set to replace, but that isn't used if
			// they are the same file.
			IFile? verifiedDestinationFile = null;

			// Reuse happens only when the found file has the same path as pendingFile. A
			// same-named file elsewhere falls through to a fresh copy.
			IFile? existingPendingImportFile = await GetExistingPendingImportFileAsync().ConfigureAwait(false);

			// If the file already exists, no need to move it or copy it
			if (existingPendingImportFile != null && existingPendingImportFile.Path == pendingFile.Path)
			{
				// The file already exists in the import folder, so no need to move it or copy it.
				verifiedDestinationFile = pendingFile;
			}
			else
			{
				// Stage the media file into the import folder where it can be moved into its final resting place

				IFolder preferredLibraryStorageFolder = await _fileStorage.GetPreferredStorageLocation(libraryType, _preferences).FirstAsync();

				// Ensure it the destination folder exists
				var destinationFolder = optionalNestedFolderName == null
					? preferredLibraryStorageFolder
					: await preferredLibraryStorageFolder.CreateFolder(optionalNestedFolderName, CollisionOption.OpenIfExists);

				// Ensure there is enough room on the device for the file
				{
					ulong availableSpace;
					try
					{
						availableSpace = await _fileStorage.CheckAvailableSpace(destinationFolder).ConfigureAwait(false);
					}
					catch (IOException)
					{
						// If retrieving the disk space fails, then assume there is
						// more than enough space to continue the copy
						availableSpace = long.MaxValue;
					}

					// Copy and move (maybe replace) the file
					long fileSize = await pendingFile.GetLength().ConfigureAwait(false);

					// File is copied to a temporary folder, then moved. Leave 100 MB of free space
					const int megaByte = 1000000;
					const int leftoverSpaceThreshold = 100 * megaByte;

					// Needs twice the file size plus 100 MB free. For a 500 MB file that is
					// 1,100,000,000 bytes; with 1 GB free the install throws.
					if ((ulong)(fileSize * 2 + leftoverSpaceThreshold) > availableSpace)
					{
						// Bail out if there isn't enough space available
						throw new Bradano.RenreRix.Core.IO.InsufficientDiskSpaceException();
					}
				}

				// The name is captured before the copy and the possible delete of pendingFile,
				// because it is still needed for the duplicate sweep and the final lookup.
				string requestedName = pendingFile.Name;

				// Due to database integrity constraints, a media card could have a record for when it was accessed.
				// if that record has already been created, then the media card cannot be deleted, since it has an
				// object reference to the record. For this reason, since most all our assets have the same names,
				// we want to instead update the reference file in place, allowing us to maintain this integrity.
				await pendingFile.Copy(destinationFolder, CollisionOption.ReplaceExisting).ConfigureAwait(false);

				// Imported files should only import to the temporary storage location. If that's where we're importing this file from
				// then we want to delete the reference file when we're finished copying it.
				if (RenviniaFileStorage.IsTempFile(pendingFile.Path))
				{
					// Only temp-storage sources are removed after copying; files from any other
					// location are left where they were.
					await pendingFile.Delete().ConfigureAwait(false);
				}

				// Delete any other files that were in the directory that match this file so they don't collide
				if (mediaKey.MediaType == MediaType.Audio)
				{
					// A null listing is treated as empty, so the sweep below simply finds nothing.
					IEnumerable<IFile> matchingExtensionFiles = await destinationFolder.GetFiles().ConfigureAwait(false) ?? new List<IFile>();

					// Only process if there are matching potential extensions
					if (matchingExtensionFiles.Any())
					{
						string nameWithoutExt = Path.GetFileNameWithoutExtension(requestedName);

						// Find all the files that match interchangeable extensions (excluding the file we just copied over)
						var matchingFiles = matchingExtensionFiles.Where(f => Path.GetFileNameWithoutExtension(f.Name) == nameWithoutExt && Path.GetExtension(f.Name) != Path.GetExtension(requestedName));

						// Remove them asynchronously
						await Task.WhenAll(matchingFiles.Select(f => f.Delete())).ConfigureAwait(false);
					}
				}

				// The registered file is the copy in the destination folder, looked up by name,
				// not pendingFile itself.
				verifiedDestinationFile = await destinationFolder.GetFile(requestedName).ConfigureAwait(false);
			}

			// Unregistering only once the new file is in place means a null result marks a first
			// download; that same value later decides whether a popularity entry is recorded.
			IFile? existingMediaFile = await _mediaCollection.TryUnregisterMediaAsync(mediaKey).ConfigureAwait(false);

			// If there was an existing media file registered, delete it. 
			// There might be rare cases where the existing cached media file is the same as the pendingFile
			// because of how the media player streams or downloads media.
			if (existingMediaFile != null && pendingFile.Path != existingMediaFile.Path && verifiedDestinationFile?.Path != existingMediaFile.Path)
			{
				// Skipped when the registered file is pendingFile itself or the installed copy, since
				// it is about to be registered again.
				try
				{
					await existingMediaFile.Delete().ConfigureAwait(false);
				}
				catch (Exception ex)
				{
					this.Log().Error($"Error attempting to delete existing media file {existingMediaFile.Path} while updating the media item", ex);
				}
			}

			// When the reused-file branch was taken, pendingFile itself is registered without any
			// space check or copy.
			IMediaCard mediaCard = await _mediaCollection.RegisterMediaAsync(mediaKey, mediaMetadata, verifiedDestinationFile).ConfigureAwait(false);

			// Record the new file download so it can be included in popularity contest metrics
			if (existingMediaFile == null)
			{
				// Only the first install of a key counts; reinstalls and updates found an existing
				// file at the unregister step and are skipped.
				await _popularityContest.RecordNavigationAsync(mediaKey).ConfigureAwait(false);
			}

			return mediaCard;

			// Looks for a file with the pending file's name in the application folders of every available storage location
			async Task<IFile?> GetExistingPendingImportFileAsync()
			{
				var appFolders = new List<IFolder>();

				// FirstAsync takes only the first emitted set of locations and does not wait for
				// later updates.
				IEnumerable<IFolder> storageLocations = await _fileStorage.GetAvailableStorageLocations(libraryType).FirstAsync();

				foreach (IFolder storageLocation in storageLocations)
				{
					IFolder? appFolder = await storageLocation.GetFolder("RenreRix").ConfigureAwait(false);

					if (appFolder != null && await appFolder.CheckExists().ConfigureAwait(false))
					{
						appFolders.Add(appFolder);
					}
				}

				// Locations are searched in the order returned, and the first file with a matching
				// name wins.
				foreach (IFolder appFolder in appFolders)
				{
					// A null nested folder means songbook or publication media, which sit directly
					// in the app folder. This mirrors where the copy branch writes.
					IFolder? searchFolder = optionalNestedFolderName == null
						? appFolder
						: await appFolder.GetFolder(optionalNestedFolderName).ConfigureAwait(false);

					if (searchFolder != null)
					{
						IFile? existingFile = await searchFolder.GetFile(pendingFile.Name).ConfigureAwait(false);

						if (existingFile != null)
						{
							return existingFile;
						}
					}
				}

				return null;
			}
		}

		public Task UninstallAsync(IMediaCard mediaCard)
		{
			Requires.NotNull(mediaCard, nameof(mediaCard));

			return InternalUninstallAsync(mediaCard.MediaKey);
		}

		public Task<bool> CheckLocalMediaExistsAsync(IPublicationKey pubKey)
		{
			return _mediaCollection.CheckMediaExistsAsync(pubKey);
		}

		/// <summary>
		/// Unregisters and deletes all media content that is associated with the given publication.
		/// This method is not able to uninstall all types of media content. Notably: YouTube files.
		/// YouTube content should only be uninstalled using UninstallAsync directly.
		/// </summary>
		public async Task UninstallAssociatedMediaAsync(IPublicationKey pubKey)
		{
			var cardsToUninstall = await _mediaCollection.GetMediaCardsAsync<IMediaCard>(pubKey).ConfigureAwait(false);

			// Cards are uninstalled one at a time. A failed delete is logged inside
			// InternalUninstallAsync, so it does not stop the rest.
			foreach (var key in cardsToUninstall.Select((card) => card.MediaKey))
			{
				await InternalUninstallAsync(key).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Unregisters the key and then deletes its file. The registration is removed even when the
		/// delete fails, and that failure is logged rather than thrown.
		/// </summary>
		internal async Task InternalUninstallAsync(MediaKey mediaKey)
		{
			IFile? existingMediaFile = await _mediaCollection.TryUnregisterMediaAsync(mediaKey).ConfigureAwait(false);

			if (existingMediaFile != null)
			{
				try
				{
					await existingMediaFile.Delete().ConfigureAwait(false);
				}
				catch (Exception ex)
				{
					this.Log().Error($"Error attempting to delete existing media file {existingMediaFile.Path} while updating the media item", ex);
				}
			}
		}
	}
}
