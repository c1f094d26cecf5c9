/*
 * Works out how to bring a local catalog up to the remote revision and builds a package of files
 * to download, each keyed by its signature: either the remaining delta files or one full keyframe
 * file. TryGetUpdatePackageAsync runs the check on a long-running task. It passes through the
 * gatekeeper, then checks whether the catalog is obsolete and reads the remote catalog info. If
 * the local revision differs, it tries deltas (GetRemoteDeltaPackageAsync, ShouldDownloadKeyframe)
 * before falling back to GetKeyframePackageAsync. Concurrent callers with identical arguments
 * share one pending task. Outcomes with nothing to download come back as NoOp results.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using CommonServiceLocator;
using Splat;
using Validation;
using Bradano.RenreRix.Meps.Catalog;
using Bradano.RenreRix.Services.DataTransfer.Catalog;
using Bradano.Meps.XPlat.Core.Gatekeeper;
using Bradano.Meps.XPlat.Plugins;

namespace Bradano.RenreRix.Services.Catalog
{
	public class CatalogUpdatePackageBuilder : ICatalogUpdatePackageBuilder, IEnableLogger, IGatekeeperClient
	{
		/// <summary>
		/// More remaining deltas than this makes ShouldDownloadKeyframe choose the keyframe.
		/// </summary>
		private const int DeltaCountLimit = 25; // Arbitrary

		/// <summary>
		/// 1024 × 1024 bytes; any single remaining delta above this size forces a keyframe.
		/// </summary>
		private const int OneMegabyte = 1048576;

		/// <summary>
		/// Static, so one lock serializes calls from every instance, while the pending task and its
		/// arguments are stored per instance.
		/// </summary>
		private static readonly object GetUpdatePackageSync = new object();

		private readonly ICatalogRemoteApiService _catalogRemoteApiService;

		private readonly ICatalogSelector _catalogSelector;

		/// <summary>
		/// The latest check started on this instance; it is handed out again only while it is still
		/// incomplete.
		/// </summary>
		private TaskCompletionSource<INetworkRequestResult<CatalogUpdatePackage>> _getUpdatePackage;

		/// <summary>
		/// Compared as a tuple with == to decide whether a new call may share the pending task.
		/// </summary>
		private (CatalogType, bool) _getUpdatePackageArguments;

		/// <summary>
		/// Either dependency left null is resolved from ServiceLocator.Current.
		/// </summary>
		internal CatalogUpdatePackageBuilder(ICatalogRemoteApiService catalogRemoteApiService = null, ICatalogSelector catalogSelector = null)
		{
			this._catalogRemoteApiService = catalogRemoteApiService ?? ServiceLocator.Current.GetInstance<ICatalogRemoteApiService>();
			this._catalogSelector = catalogSelector ?? ServiceLocator.Current.GetInstance<ICatalogSelector>();
		}

		public Task<INetworkRequestResult<CatalogUpdatePackage>> TryGetUpdatePackageAsync(CatalogType catalogType, bool forceKeyframe = false)
		{
			// Set inside the lock before the local function runs, so the function completes this
			// call's source even if a later call replaces the field.
			TaskCompletionSource<INetworkRequestResult<CatalogUpdatePackage>> getUpdatePackage;

			async Task GetUpdatePackageAsync()
			{
				try
				{
					var remoteResponseResult = await this.GatekeeperAsync()
						.GetResultOrDefaultAsync(() => this._catalogRemoteApiService.GetCatalogServerResponseAsync(catalogType), new[] { "offline_mode_gate_locked" })
						.ConfigureAwait(false);
					// A null result yields a NoOp that carries the keyframe file URI, since there
					// is no server response URI to report.
					if (remoteResponseResult == null)
					{
						getUpdatePackage.TrySetResult(NetworkRequestResult.NoOp<CatalogUpdatePackage>(this._catalogRemoteApiService.BuildCatalogFileUri(catalogType, "catalog.db.gz")));
						return;
					}

					if (remoteResponseResult.Error != null)
					{
						getUpdatePackage.TrySetResult(NetworkRequestResult.FromFailure<CatalogUpdatePackage>(remoteResponseResult));
						return;
					}

					var isObsolete = await this._catalogRemoteApiService.IsObsoleteAsync(catalogType).ConfigureAwait(false);
					// Any answer other than false ends the check with a NoOp.
					if (isObsolete != false)
					{
						getUpdatePackage.TrySetResult(NetworkRequestResult.NoOp<CatalogUpdatePackage>(remoteResponseResult.OriginalRequestUri));
						return;
					}

					var remoteCatalogInfo = await this._catalogRemoteApiService.GetCurrentCatalogInfoAsync(catalogType).ConfigureAwait(false);
					if (remoteCatalogInfo == null)
					{
						getUpdatePackage.TrySetResult(NetworkRequestResult.NoOp<CatalogUpdatePackage>(remoteResponseResult.OriginalRequestUri));
						return;
					}

					CatalogUpdatePackage catalogUpdatePackage = null;
					// With forceKeyframe the local catalog is never read, so catalog stays null
					// and the delta path is skipped.
					var catalog = !forceKeyframe ? await this._catalogSelector.GetCatalogAsync(catalogType).ConfigureAwait(false) : null;
					if (catalog != null)
					{
						var currentRevision = catalog.GetCurrentRevision();
						if (currentRevision == remoteCatalogInfo.Revision)
						{
							getUpdatePackage.TrySetResult(NetworkRequestResult.NoOp<CatalogUpdatePackage>(remoteResponseResult.OriginalRequestUri));
							return;
						}

						// A null here means deltas were unsuitable or could not be fetched; the
						// keyframe path below then runs.
						catalogUpdatePackage = await this.GetRemoteDeltaPackageAsync(catalogType, remoteCatalogInfo, currentRevision).ConfigureAwait(false);
					}

					if (catalogUpdatePackage == null)
					{
						catalogUpdatePackage = await this.GetKeyframePackageAsync(catalogType, remoteCatalogInfo).ConfigureAwait(false);
					}

					// The keyframe path returns null when no signature is available, which ends in
					// a NoOp instead of a package.
					getUpdatePackage.TrySetResult(
						catalogUpdatePackage != null
							? remoteResponseResult.TransformPayload(x => catalogUpdatePackage)
							: NetworkRequestResult.NoOp<CatalogUpdatePackage>(remoteResponseResult.OriginalRequestUri));
				}
				catch (Exception ex)
				{
					// Exceptions reach callers through the shared task rather than through the
					// started task, which is not awaited.
					getUpdatePackage.TrySetException(ex);
				}
			}

			// The lock object is static. A caller arriving while a check with the same catalogType
			// and forceKeyframe is pending gets that same task; other arguments start their own check.
			lock (GetUpdatePackageSync)
			{
				if (this._getUpdatePackage != null && !this._getUpdatePackage.Task.IsCompleted && this._getUpdatePackageArguments == (catalogType, forceKeyframe))
				{
					return this._getUpdatePackage.Task;
				}

				getUpdatePackage = this._getUpdatePackage = new TaskCompletionSource<INetworkRequestResult<CatalogUpdatePackage>>();
				this._getUpdatePackageArguments = (catalogType, forceKeyframe);
			}

			Task.Factory.StartNew(GetUpdatePackageAsync, TaskCreationOptions.LongRunning);

			return getUpdatePackage.Task;
		}

		/// <summary>
		/// Example: current revision 10, deltas 11 to 14 of 200000 bytes each, keyframe 1500000
		/// bytes. That gives four deltas, none over a megabyte, summing to 800000. This exceeds
		/// 1500000 / 2 = 750000, so the result is true.
		/// </summary>
		internal bool ShouldDownloadKeyframe(int currentRevisionLevel, CatalogInfo catalogInfo, CatalogDeltaInfo deltaInfo)
		{
			Requires.NotNull(catalogInfo, nameof(catalogInfo));
			Requires.NotNull(deltaInfo, nameof(deltaInfo));

			if (currentRevisionLevel == 0) // local db is not yet installed
			{
				return true;
			}

			if (!deltaInfo.DeltaRevisions.Keys.Contains(currentRevisionLevel))
			{
				return true; // didn't find our current revision in the list which means we are too far out of date
			}

			List<KeyValuePair<int, CatalogDeltaInfo.DeltaRevision>> remainingDeltas = deltaInfo.DeltaRevisions.Where(rev => rev.Key > currentRevisionLevel).ToList();

			if (remainingDeltas.Count > DeltaCountLimit || remainingDeltas.Any(d => d.Value.Size > OneMegabyte)) // threshold is arbitrary
			{
				return true; // remaining deltas too big to justify
			}

			int keyframeDownloadSize = catalogInfo.Size;

			// Integer division, so an odd keyframe size rounds the threshold down.
			if (remainingDeltas.Sum(rev => rev.Value.Size) > (keyframeDownloadSize / 2)) // threshold is arbitrary
			{
				return true;
			}

			return false;
		}

		private async Task<CatalogUpdatePackage> GetKeyframePackageAsync(CatalogType catalogType, CatalogInfo remoteCatalogInfo)
		{
			string signature = await this._catalogRemoteApiService.GetCurrentCatalogSignatureAsync(catalogType).ConfigureAwait(false);
			if (signature == null)
			{
				return null;
			}

			Uri fileUri = this._catalogRemoteApiService.BuildCatalogFileUri(catalogType, "catalog.db.gz");
			return new CatalogUpdatePackage(remoteCatalogInfo, new KeyValuePair<string, Uri>(signature, fileUri));
		}

		/// <summary>
		/// Returns null rather than throwing, so any failure in the delta path falls back to the
		/// keyframe.
		/// </summary>
		private async Task<CatalogUpdatePackage> GetRemoteDeltaPackageAsync(CatalogType catalogType, CatalogInfo remoteCatalogInfo, int currentRevision)
		{
			try
			{
				CatalogDeltaInfo remoteDeltaInfo = await this._catalogRemoteApiService.GetCurrentDeltaInfoAsync(catalogType).ConfigureAwait(false);
				if (remoteDeltaInfo != null && !this.ShouldDownloadKeyframe(currentRevision, remoteCatalogInfo, remoteDeltaInfo))
				{
					return this.GetDeltaPackage(catalogType, remoteDeltaInfo, currentRevision);
				}
			}
			catch (Exception ex)
			{
				this.Log().Warn($"Could not get delta info. Exception: {ex}");
			}

			return null;
		}

		private CatalogUpdatePackage GetDeltaPackage(CatalogType catalogType, CatalogDeltaInfo remoteDeltaInfo, int currentRevision)
		{
			// Deferred query; ToDictionary below enumerates it once. Two deltas with the same
			// signature would throw there, and that exception is logged and swallowed by the
			// caller's catch.
			var remoteDeltaList = remoteDeltaInfo.DeltaRevisions
				.Where(rev => rev.Key > currentRevision)
				.Select(rev => new KeyValuePair<string, Uri>(rev.Value.Signature, this._catalogRemoteApiService.BuildCatalogFileUri(catalogType, rev.Value.NameFragment)));

			var deltaPackage = remoteDeltaList.ToDictionary(x => x.Key, x => x.Value);
			// No revisions above the current one leaves nothing to download as deltas.
			if (deltaPackage.Count == 0)
			{
				return null;
			}

			return new CatalogUpdatePackage(remoteDeltaInfo, deltaPackage);
		}
	}
}
