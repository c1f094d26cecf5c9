/*
 * Checks one catalog type for an update and applies it, folding concurrent calls for the same type
 * into one run. A static lock guards a shared task completion source and the type it serves. The
 * first caller fetches a package through the builder, applies it through the applicator, and
 * retries once with a forced keyframe if the applicator asks for one. Joined callers receive the
 * builder's request result, while the update outcome, when reached, goes to subscribers of the
 * synchronized subject.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using CommonServiceLocator;
using Splat;
using Bradano.RenreRix.Meps.Catalog;
using Bradano.Meps.XPlat.Core.Gatekeeper;
using Bradano.Meps.XPlat.Plugins;
using INetworkRequestResult = Bradano.Meps.XPlat.Plugins.INetworkRequestResult;

namespace Bradano.RenreRix.Services.Catalog
{
	/// <summary>
	/// Updates the indicated catalog.
	/// </summary>
	public class CatalogUpdater : ICatalogUpdater, IEnableLogger, IGatekeeperClient
	{
		/// <summary>
		/// Static, so every instance serializes on this one lock even though each instance keeps
		/// its own pending task.
		/// </summary>
		private static readonly object UpdateCatalogSync = new();

		private readonly ICatalogUpdatePackageBuilder _updatePackageBuilder;
		private readonly ICatalogUpdatePackageApplicator _updatePackageApplicator;
		private readonly ISubject<KeyValuePair<CatalogUpdateResult, CatalogType>, KeyValuePair<CatalogUpdateResult, CatalogType>> _catalogUpdateResultEventsSubject;
		/// <summary>
		/// Holds the latest run's task and its catalog type; a call for another type replaces both,
		/// so an earlier run of a different type can no longer be joined.
		/// </summary>
		private TaskCompletionSource<INetworkRequestResult>? _updateCatalogTask;
		private CatalogType _updateCatalogType;

		public CatalogUpdater(
			ICatalogUpdatePackageBuilder updatePackageBuilder = null!,
			ICatalogUpdatePackageApplicator updatePackageApplicator = null!)
		{
			_updatePackageBuilder = updatePackageBuilder ?? ServiceLocator.Current.GetInstance<ICatalogUpdatePackageBuilder>();
			_updatePackageApplicator = updatePackageApplicator ?? ServiceLocator.Current.GetInstance<ICatalogUpdatePackageApplicator>();
			// Runs for different catalog types can publish at the same time, so OnNext calls are
			// serialized.
			_catalogUpdateResultEventsSubject = Subject.Synchronize(new Subject<KeyValuePair<CatalogUpdateResult, CatalogType>>());
			CatalogUpdateResults = _catalogUpdateResultEventsSubject
				.AsObservable();
		}

		/// <inheritdoc />
		public IObservable<KeyValuePair<CatalogUpdateResult, CatalogType>> CatalogUpdateResults { get; }

		/// <inheritdoc />
		public async Task<INetworkRequestResult> CheckForUpdateAsync(CatalogType catalogType)
		{
			var isInFlight = false;
			TaskCompletionSource<INetworkRequestResult> updateCatalogTask;

			lock (UpdateCatalogSync)
			{
				// A caller arriving while a check of the same catalog type is running joins that
				// check and gets that run's result. This run keeps its own task, whatever a later
				// caller puts in the field.
				if (_updateCatalogTask is null || _updateCatalogTask.Task.IsCompleted || _updateCatalogType != catalogType)
				{
					_updateCatalogTask = new TaskCompletionSource<INetworkRequestResult>();
					_updateCatalogType = catalogType;
				}
				else
					isInFlight = true;
				updateCatalogTask = _updateCatalogTask;
			}

			if (isInFlight)
				return await updateCatalogTask.Task.ConfigureAwait(false)!;

			try
			{
				var updatePackageRequestResult = await _updatePackageBuilder
					.TryGetUpdatePackageAsync(catalogType)
					.ConfigureAwait(false);
				// A failed fetch completes the run with the error result and publishes nothing.
				if (updatePackageRequestResult.Error is not null)
				{
					updateCatalogTask.TrySetResult(updatePackageRequestResult);
					return updateCatalogTask.Task.Result;
				}
				var updatePackage = updatePackageRequestResult.Payload;

				// A null payload with no error means nothing to apply, so NoChange is published.
				if (updatePackage is null)
				{
					var updateResult = new KeyValuePair<CatalogUpdateResult, CatalogType>(
						CatalogUpdateResult.NoChange,
						catalogType);
					updateCatalogTask.TrySetResult(updatePackageRequestResult);
					_catalogUpdateResultEventsSubject.OnNext(updateResult);
					return updateCatalogTask.Task.Result;
				}

				var catalogUpdateResult = await _updatePackageApplicator
					.ApplyUpdatePackageAsync(updatePackage, catalogType)
					.ConfigureAwait(false);

				// Only one keyframe retry is made; whatever the second application returns is
				// published.
				if (catalogUpdateResult == CatalogUpdateResult.FailKeyframeRequired)
				{
					// If FailKeyframeRequired, go for a force cycle:
					updatePackageRequestResult = await _updatePackageBuilder
						.TryGetUpdatePackageAsync(catalogType, forceKeyframe: true)
						.ConfigureAwait(false);
					if (updatePackageRequestResult.Error is not null)
					{
						updateCatalogTask.TrySetResult(updatePackageRequestResult);
						return updateCatalogTask.Task.Result;
					}
					updatePackage = updatePackageRequestResult.Payload;

					catalogUpdateResult = await _updatePackageApplicator
						.ApplyUpdatePackageAsync(updatePackage, catalogType)
						.ConfigureAwait(false);
				}

				var result = new KeyValuePair<CatalogUpdateResult, CatalogType>(catalogUpdateResult, catalogType);
				// Callers receive the request result of the last fetch, not the update result,
				// which reaches subscribers only.
				updateCatalogTask.TrySetResult(updatePackageRequestResult);
				_catalogUpdateResultEventsSubject.OnNext(result);
			}
			catch (Exception e)
			{
				// Joined callers see this same exception, and the await below rethrows it to this
				// caller.
				updateCatalogTask.TrySetException(e);
			}

			return await updateCatalogTask.Task.ConfigureAwait(false);
		}
	}
}
