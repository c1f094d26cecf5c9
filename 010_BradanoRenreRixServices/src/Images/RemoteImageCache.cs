/*
 * Downloads an image by URL into a cache folder and returns its local path as an observable. On a
 * cache hit the path is returned with no request. Otherwise the download runs behind the offline
 * gate, the body is written to a file, and the file name and ETag are recorded in a SQLite table.
 * Any failure yields a single null.
 */
using System;
using SQLite;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Net.Http;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Bradano.Meps.XPlat.IO;
using Bradano.Meps.XPlat.Sqlite;
using System.Net.Http.Headers;
using Bradano.RenreRix.IO;
using Bradano.Meps.XPlat.Core.Gatekeeper;
using static System.Reactive.Linq.Observable;

namespace Bradano.RenreRix.Services.Images
{
	class RemoteImageCache : IRemoteImageCache, IGatekeeperClient
	{
		readonly HttpClient _httpClient;
		readonly Task<IWritableSqliteDb> _openCacheDb;
		readonly DirectoryInfo _cacheFolder;

		internal RemoteImageCache(
			   HttpClient httpClient
			 , ISqliteDbManager dbManager
			 , DirectoryInfo cacheFolder
			 , string cacheDbPath = null
		)
		{
			if (httpClient == null) { throw new ArgumentNullException(nameof(httpClient)); }
			if (cacheFolder == null) { throw new ArgumentNullException(nameof(cacheFolder)); }
			// Opening the database starts here and is awaited later. A null task counts as a
			// missing manager, and the default path is tileCache.db in the data folder.
			if (dbManager == null
			 || (_openCacheDb = dbManager.GetReadWriteAsync(cacheDbPath ?? Path.Combine(RenviniaFileStorage.DataFolderPath, "tileCache.db"), new TileCacheSchemaManagement())) == null)
			 { throw new ArgumentNullException(nameof(dbManager)); }

			_httpClient = httpClient;
			_cacheFolder = cacheFolder;

			if (!Directory.Exists(_cacheFolder.FullName)) { Directory.CreateDirectory(_cacheFolder.FullName); }
		}

		public IObservable<string> FetchImage(Uri remoteUri, AuthenticationHeaderValue authentication = null)
		{
			var request =
				new HttpRequestMessage
				{
					Method = HttpMethod.Get,
					RequestUri = remoteUri ?? throw new ArgumentNullException(nameof(remoteUri)),
				};
			request.Headers.Authorization = authentication;

			var filename = Path.GetFileName(remoteUri.AbsolutePath);
			var cachedPath = Path.Combine(_cacheFolder.FullName, filename);

			if (File.Exists(cachedPath))
			{
				return Return(cachedPath);
			}

			// Concat flattens the async Select into one value, and Catch turns any error,
			// including a locked gate, into null.
			return FromAsync(async () =>
			{
				// When the gate is locked the result is the default, a null response.
				var remote = await this.GatekeeperAsync()
					.GetResultOrDefaultAsync(() => _httpClient.SendAsync(request), new[] { "offline_mode_gate_locked" })
					.ConfigureAwait(false);
				var cache = await _openCacheDb.ConfigureAwait(false);

				return (remote, cache);
			}, Scheduler.Default)
			.Select(async sources =>
			{
				// EnsureSuccessStatusCode throws on a failure status, and a null response is
				// turned into an exception here.
				if (sources.remote?.EnsureSuccessStatusCode() == null)
				{
					throw new Exception("offline_mode_gate_locked");
				}

				using (var remote = sources.remote)
				{
					// Checked again because another fetch may have written the file while this one
					// waited.
					if (File.Exists(cachedPath))
					{
						return cachedPath;
					}

					try
					{
						using (var cached = File.Create(cachedPath))
						{
							using (var stream = await remote.Content.ReadAsStreamAsync().ConfigureAwait(false))
							{
								await stream.CopyToAsync(cached).ConfigureAwait(false);
							}
						}
					}
					catch
					{
						// A partly written file must not be left behind as a cache hit.
						File.Delete(cachedPath);
						throw;
					}

					using (var wsql = await sources.cache.OpenReadWriteAsync().ConfigureAwait(false))
					{
						// INSERT OR IGNORE keeps the first ETag recorded for a file name.
						wsql.Execute(@"INSERT OR IGNORE INTO Tile (Filename, ETag) VALUES(?, ?);", filename, remote.Headers?.ETag?.Tag);
					}
				}

				return cachedPath;
			})
			.Concat()
			.Catch(Return<string>(null));
		}

		class TileCacheSchemaManagement : ISqliteSchemaManagement
		{
			/// <summary>
			/// Version 3 is reported, and upgrading does nothing.
			/// </summary>
			public int LatestVersion { get; } = 3;

			public Task CreateAsync(SQLiteConnection connection) => Task.Run(()
				=> connection.Execute(
				@"CREATE TABLE Tile(Filename TEXT PRIMARY KEY, ETag TEXT) WITHOUT ROWID;")
			);

			public Task UpgradeAsync(SQLiteConnection connection, int fromVersion) => Task.CompletedTask;
		}

		class Tile
		{
			public string Filename { get; set; }
			public string ETag { get; set; }
		}
	}
}
