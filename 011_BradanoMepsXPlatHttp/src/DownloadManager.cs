/*
 * Wraps the Android download service so that at most three downloads are handed to it at once,
 * while later requests wait in an in-process list. Enqueue adds a Queued entry to that list and
 * waits on a semaphore. When a slot frees, the entry is removed and the native request is
 * submitted. Completion broadcasts give slots back, and the poller republishes waiting entries and
 * active native downloads. Cancel, lookup and listing check the waiting list first and then the
 * native query, under one lock, and state changes made here go through one synchronized subject
 * that the WhenUpdated methods filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Java.IO;
using Android.Database;
using System.Net;
using System.Reactive.Linq;
using Android.App;

namespace Bradano.Meps.XPlat.Http
{
	// ReSharper disable once InconsistentNaming
	public sealed class DownloadManager : IDownloadManager
	{
		/// <summary>
		/// Created on first use of Current; ExecutionAndPublication makes concurrent first calls
		/// share one instance.
		/// </summary>
		private static readonly Lazy<IDownloadManager> Instance = new Lazy<IDownloadManager>(() => new DownloadManager(), System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

		private const int MaxConcurrency = 3;

		public static IDownloadManager Current => Instance.Value;

		private static readonly Android.App.DownloadManager NativeDownloadManager = Android.App.DownloadManager.FromContext(Android.App.Application.Context);

		/// <summary>
		/// Counts free native slots: taken before each native enqueue, given back on completion, on
		/// a failed submit, or when the waiting entry was cancelled first.
		/// </summary>
		private static readonly SemaphoreSlim ConcurrencyGate = new SemaphoreSlim(MaxConcurrency,MaxConcurrency);
		/// <summary>
		/// Requests still waiting for a slot, in enqueue order; also the lock for dispatch, cancel,
		/// lookup and listing, so the list and the native query are read together.
		/// </summary>
		private static readonly List<DownloadProgress> PendingDispatch = new List<DownloadProgress>();
		/// <summary>
		/// Synchronize serializes OnNext, since events come from the poller, the completion
		/// listener, semaphore continuations and caller threads.
		/// </summary>
		private static readonly System.Reactive.Subjects.ISubject<DownloadProgress> AnyUpdates = System.Reactive.Subjects.Subject.Synchronize(new System.Reactive.Subjects.Subject<DownloadProgress>());
		/// <summary>
		/// Each poll re-emits the Queued entries still waiting, then one progress per active native
		/// row; a null cursor yields nothing.
		/// </summary>
		private static readonly ProgressPoller ProgressPoller = new ProgressPoller(() =>
		{
			lock (PendingDispatch)
			{
				foreach (var progress in PendingDispatch)
					AnyUpdates.OnNext(progress);
			}
			using (var cursor = QueryCurrentDownloads())
			{
				if (cursor != null && cursor.MoveToFirst())
					do
					{
						AnyUpdates.OnNext(cursor.ToDownloadProgress());
					} while (cursor.MoveToNext());
			}
		});
		
		static DownloadManager()
		{
			// DistinctUntilChanged drops an id repeated back to back, so one completion reported
			// twice frees only one slot.
			CompletedDownloadsListener.CompletedDownloads
				.DistinctUntilChanged()
				.Do(id =>
				{
					lock (PendingDispatch)
					{
						// Release past the initial count of three throws SemaphoreFullException,
						// so a slot is returned only while one is taken: CurrentCount 1 becomes 2,
						// CurrentCount 3 is left alone.
						if(ConcurrencyGate.CurrentCount < MaxConcurrency)
							ConcurrencyGate.Release();
					}
					// Queried by id because a finished download has left the
					// paused/pending/running filter of QueryCurrentDownloads.
					var query = new Android.App.DownloadManager.Query();
					query.SetFilterById(id);
					using (var cursor = NativeDownloadManager?.InvokeQuery(query))
					{
						if (cursor != null && cursor.MoveToFirst())
							AnyUpdates.OnNext(cursor.ToDownloadProgress());
					}
				})
				.Do(id =>
				{
					ProgressPoller.NotifyDownloadCompleted(id);
				})
				.Subscribe();
		}

		public Task Cancel(Uri source)
		{
			return PlatformCancel(source);
		}

		public Task Cancel(Func<string, bool> findDescription)
		{
			return PlatformCancel(findDescription);
		}

		public Task CancelAll()
		{
			return PlatformCancelAll();
		}

		public Task Enqueue(Uri source, Uri destination, string description = null, bool canUseMeteredConnection = false, HttpHeaderValueCollection<ProductInfoHeaderValue> userAgent = null, AuthenticationHeaderValue authorization = null)
		{
			return PlatformEnqueue(source, destination, description, canUseMeteredConnection, userAgent, authorization);
		}

		public Task<IEnumerable<(Uri Uri, string Description)>> GetCurrentRequests()
		{
			return PlatformGetCurrentRequests();
		}

		public Task<bool> IsWithDownloadManager(Uri source)
		{
			return PlatformIsWithDownloadManager(source);
		}

		public Task<bool> IsWithDownloadManager(Func<string, bool> findDescription)
		{
			return PlatformIsWithDownloadManager(findDescription);
		}

		public IObservable<DownloadProgress> WhenUpdated(Uri source)
		{
			return PlatformWhenAnyUpdated().Where(d => d.Source.Equals(source));
		}

		public IObservable<DownloadProgress> WhenUpdated(Func<string, bool> findDescription)
		{
			return PlatformWhenAnyUpdated().Where(d => findDescription(d.Description ?? string.Empty));
		}

		public IObservable<DownloadProgress> WhenAnyUpdated()
		{
			return PlatformWhenAnyUpdated();
		}

		private async Task PlatformEnqueue(Uri source, Uri destination, string description, bool canUseMeteredConnection, HttpHeaderValueCollection<ProductInfoHeaderValue> userAgent, AuthenticationHeaderValue authorization)
		{
			var request = new Android.App.DownloadManager.Request(Android.Net.Uri.Parse(source.AbsoluteUri));
			request.SetNotificationVisibility(DownloadVisibility.Hidden);
			// Without metered permission only Wi-Fi is allowed; with it, mobile data too.
			request.SetAllowedNetworkTypes(canUseMeteredConnection ? DownloadNetwork.Wifi | DownloadNetwork.Mobile : DownloadNetwork.Wifi);
			request.SetDestinationUri(Android.Net.Uri.Parse(destination.AbsoluteUri));
			if (description != null)
				request.SetDescription(description);
			// Rebuilt as scheme, space, parameter; a null parameter leaves a trailing space.
			if (authorization != null)
				request.AddRequestHeader("Authorization", $"{authorization.Scheme} {authorization.Parameter}");
			if (userAgent != null)
				request.AddRequestHeader("User-Agent", userAgent.ConcatUserAgentProductInfoHeaderValues());
			
			// A source already waiting or active is left alone: no new request, no file deletion
			// and no Queued event.
			if (!await PlatformIsWithDownloadManager(source))
			{
				var file = new Java.IO.File(destination.LocalPath);
				if (file.Exists())
					file.Delete();
				
				// The continuation looks for this exact instance, so a cancel that removed it
				// makes the continuation hand its slot back instead of submitting.
				var queuedProgress = new DownloadProgress(DownloadState.Queued, source, destination, 0, description);
				lock (PendingDispatch)
				{
					PendingDispatch.Add(queuedProgress);
				}
				// Not awaited: the method returns once Queued is emitted, and dispatch happens
				// whenever a slot frees. With three native downloads running, a fourth waits here
				// until a completion releases one.
				ConcurrencyGate.WaitAsync().ContinueWith(_ =>
				{
					lock (PendingDispatch)
					{
						if (PendingDispatch.Remove(queuedProgress))
						{
							try
							{
								var fileSystemId = NativeDownloadManager.Enqueue(request);
								ProgressPoller.NotifyDownloadStarted(fileSystemId);
							}
							catch (Exception)
							{
								ConcurrencyGate.Release();
								AnyUpdates.OnNext(new DownloadProgress(DownloadState.ErrorEncountered, source, destination, 0, description));
							}
						}
						else
						{
							ConcurrencyGate.Release();
						}
					}
				});
				AnyUpdates.OnNext(new DownloadProgress(DownloadState.Queued, source, destination, 0, description));
			}
		}

		/// <summary>
		/// Waiting entries are reported Canceled and dropped, so their continuations later give
		/// their slots back. Each active native download is then removed and reported only when
		/// Remove returns 1, with a null destination since it is not read from the cursor.
		/// </summary>
		private Task PlatformCancelAll()
		{
			lock (PendingDispatch)
			{
				foreach (var progress in PendingDispatch)
					AnyUpdates.OnNext(new DownloadProgress(DownloadState.Canceled, progress.Source, progress.Destination, 0, progress.Description));
				PendingDispatch.Clear();
				using (var cursor = QueryCurrentDownloads())
				{
					if (cursor != null && cursor.MoveToFirst())
						do
						{
							var source = new Uri(cursor.GetString(cursor.GetColumnIndex(Android.App.DownloadManager.ColumnUri)));
							var description = cursor.GetString(cursor.GetColumnIndex(Android.App.DownloadManager.ColumnDescription));
							if (NativeDownloadManager.Remove(cursor.GetLong(cursor.GetColumnIndex(Android.App.DownloadManager.ColumnId))) == 1)
								AnyUpdates.OnNext(new DownloadProgress(DownloadState.Canceled, source, null, 0, description));
						} while (cursor.MoveToNext());
				}
			}
			return Task.CompletedTask;
		}

		/// <summary>
		/// Only the first match is cancelled: a waiting entry wins and skips the native query;
		/// otherwise the first active native row with an equal source URI is removed.
		/// </summary>
		private Task PlatformCancel(Uri source)
		{
			lock (PendingDispatch)
			{
				var pendingProgress = PendingDispatch.FirstOrDefault(d => d.Source.Equals(source));
				if (pendingProgress != null)
				{
					PendingDispatch.Remove(pendingProgress);
					AnyUpdates.OnNext(new DownloadProgress(DownloadState.Canceled, source, pendingProgress.Destination, 0, pendingProgress.Description));
					return Task.CompletedTask;
				}
				var id = default(long?);
				string description = null;
				using (var cursor = QueryCurrentDownloads())
				{
					if (cursor != null && cursor.MoveToFirst())
						do
						{
							if (source.Equals(new Uri(cursor.GetString(cursor.GetColumnIndex(Android.App.DownloadManager.ColumnUri)))))
							{
								description = cursor.GetString(cursor.GetColumnIndex(Android.App.DownloadManager.ColumnDescription));
								id = cursor.GetLong(cursor.GetColumnIndex(Android.App.DownloadManager.ColumnId));
								break;
							}
						} while (cursor.MoveToNext());
				}
				if (id != null && NativeDownloadManager.Remove(id.Value) == 1)
					AnyUpdates.OnNext(new DownloadProgress(DownloadState.Canceled, source, null, 0, description));
			}
			return Task.CompletedTask;
		}

		/// <summary>
		/// Same order as the URI overload, matching on description. A null description reaches the
		/// predicate as an empty string, and a native cancel event carries that empty string rather
		/// than null.
		/// </summary>
		private Task PlatformCancel(Func<string, bool> findDescription)
		{
			lock (PendingDispatch)
			{
				var pendingProgress = PendingDispatch.FirstOrDefault(d => findDescription(d.Description??string.Empty));
				if (pendingProgress != null)
				{
					PendingDispatch.Remove(pendingProgress);
					AnyUpdates.OnNext(new DownloadProgress(DownloadState.Canceled, pendingProgress.Source, pendingProgress.Destination, 0, pendingProgress.Description));
					return Task.CompletedTask;
				}
				Uri source = null;
				var id = default(long?);
				string description = null;
				using (var cursor = QueryCurrentDownloads())
				{
					if (cursor != null && cursor.MoveToFirst())
						do
						{
							var desc = cursor.GetString(cursor.GetColumnIndex(Android.App.DownloadManager.ColumnDescription)) ?? string.Empty;
							if (findDescription(desc))
							{
								source = new Uri(cursor.GetString(cursor.GetColumnIndex(Android.App.DownloadManager.ColumnUri)));
								description = desc;
								id = cursor.GetLong(cursor.GetColumnIndex(Android.App.DownloadManager.ColumnId));
								break;
							}
						} while (cursor.MoveToNext());
				}
				if (id != null && NativeDownloadManager.Remove(id.Value) == 1)
					AnyUpdates.OnNext(new DownloadProgress(DownloadState.Canceled, source, null, 0, description));
			}
			return Task.CompletedTask;
		}

		/// <summary>
		/// Active native downloads come first, then waiting ones; native descriptions may be null
		/// here, unlike in the predicate paths.
		/// </summary>
		private Task<IEnumerable<(Uri source, string description)>> PlatformGetCurrentRequests()
		{
			lock (PendingDispatch)
			{
				var list = new List<(Uri source, string description)>();
				using (var cursor = QueryCurrentDownloads())
				{
					if (cursor != null && cursor.MoveToFirst())
						do
						{
							list.Add((new Uri(cursor.GetString(cursor.GetColumnIndex(Android.App.DownloadManager.ColumnUri))),cursor.GetString(cursor.GetColumnIndex(Android.App.DownloadManager.ColumnDescription))));
						} while (cursor.MoveToNext());
				}
				foreach(var progress in PendingDispatch)
					list.Add((progress.Source, progress.Description));
				return Task.FromResult(list.AsEnumerable());
			}
		}

		/// <summary>
		/// Finished or failed native downloads do not count, so the same URI can be enqueued again
		/// after it ends.
		/// </summary>
		private Task<bool> PlatformIsWithDownloadManager(Uri source)
		{
			lock (PendingDispatch)
			{
				if (PendingDispatch.FirstOrDefault(d => d.Source.Equals(source)) != null)
					return Task.FromResult(true);
				using (var cursor = QueryCurrentDownloads())
				{
					if (cursor != null && cursor.MoveToFirst())
						do
						{
							if (source.Equals(new Uri(cursor.GetString(cursor.GetColumnIndex(Android.App.DownloadManager.ColumnUri)))))
								return Task.FromResult(true);
						} while (cursor.MoveToNext());
				}
				return Task.FromResult(false);
			}
		}

		private Task<bool> PlatformIsWithDownloadManager(Func<string, bool> findDescription)
		{
			lock (PendingDispatch)
			{
				if (PendingDispatch.FirstOrDefault(d => findDescription(d.Description ?? string.Empty)) != null)
					return Task.FromResult(true);
				using (var cursor = QueryCurrentDownloads())
				{
					if (cursor != null && cursor.MoveToFirst())
						do
						{
							if (findDescription(cursor.GetString(cursor.GetColumnIndex(Android.App.DownloadManager.ColumnDescription)) ?? string.Empty))
								return Task.FromResult(true);
						} while (cursor.MoveToNext());
				}
				return Task.FromResult(false);
			}
		}
		

		private IObservable<DownloadProgress> PlatformWhenAnyUpdated()
		{
			return AnyUpdates.AsObservable();
		}
        
		/// <summary>
		/// Excludes successful and failed downloads; callers treat a null cursor as no rows.
		/// </summary>
		private static ICursor QueryCurrentDownloads()
		{
			var query = new Android.App.DownloadManager.Query();
			query.SetFilterByStatus(DownloadStatus.Paused | DownloadStatus.Pending | DownloadStatus.Running);
			return NativeDownloadManager.InvokeQuery(query);
		}
	}
}
