using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading.Tasks;
using Bradano.RenreRix.Services.Library;

namespace Bradano.RenreRix.Services.Download
{
	/// <summary>
	/// A service for downloading a bounty of files in a managed background task.
	/// </summary>
	public interface IDownloaderService
	{
		/// <summary>
		/// Progress reports for downloads dispatched through this service.
		/// </summary>
		IObservable<DownloadProgressUpdate> DownloadProgressUpdates { get; }

		/// <summary>
		/// Each failure is paired with the remote URI whose download raised it.
		/// </summary>
		IObservable<KeyValuePair<Uri, Exception>> DownloadExceptions { get; }

		/// <summary>
		/// Tries to cancel a download, if it's pending.
		/// </summary>
		/// <returns><see langword="true"/> if canceled; otherwise, <see langword="false"/> if a cancellation request has already been asked for.</returns>
		Task<bool> TryCancelDownloadAsync(Uri remoteUri);

		/// <summary>
		/// Downloads are identified by their remote URI, which is also the key used to cancel one
		/// and to list pending ones.
		/// </summary>
		Task DispatchDownloadAsync(Uri remoteUri, InstallationItem itemType);

		/// <summary>
		/// Returns a snapshot of pending downloads, which does not change as downloads finish.
		/// </summary>
		Task<IImmutableSet<Uri>> GetPendingDownloadsAsync();
	}
}
