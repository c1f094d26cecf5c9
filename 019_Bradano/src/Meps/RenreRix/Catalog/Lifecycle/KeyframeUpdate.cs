/*
 * Replaces the whole local catalog with a freshly downloaded copy, as a lazy update step that
 * replays its outcome. Nothing runs until the caller connects ApplyUpdate. It then creates a
 * Pending subfolder, downloads the signature and the zipped database into it, and raises
 * FileSwapStarting. Next it removes the current catalog.db from the database manager, deletes the
 * live files, moves the pending files in, and applies addenda and indexes to the new database.
 * Each stage reports failure as a CatalogUpdateException value rather than an error, and only the
 * final Select rethrows it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Bradano.Meps.RenreRix.Catalog.Query;
using Bradano.Meps.RenreRix.Catalog.Reactive;
using Bradano.Meps.XPlat.Sqlite;

namespace Bradano.Meps.RenreRix.Catalog.Lifecycle
{
    /// <summary>
    /// The constructor parses metadata and wires the pipeline, but does no download or file work
    /// until ApplyUpdate is connected.
    /// </summary>
    internal sealed class KeyframeUpdate : IKeyframeUpdate
    {
        /// <summary>
        /// The live catalog folder: its top-level files are deleted and replaced during the swap,
        /// and the Pending folder is created inside it.
        /// </summary>
        private readonly DirectoryInfo _catalogDirectory;
        /// <summary>
        /// Used both to remove the old catalog.db before its file is deleted and to open the new
        /// one read-write.
        /// </summary>
        private readonly ISqliteDbManager _dbManager;
        /// <summary>
        /// A plain Subject with no replay: only observers subscribed before the swap stage begins
        /// get the notification.
        /// </summary>
        private readonly Subject<Unit> _swapStarted = new Subject<Unit>();

        /// <summary>
        /// The pipeline calls this when it moves catalog.db into place, not at construction, so a
        /// factory swapped in earlier through SetQueryProviderFactory is the one used.
        /// </summary>
        private Func<IWritableSqliteDb, ICatalogQueryProvider> _createQueryProvider = db => new CatalogQueryProvider(db);

        /// <summary>
        /// The addenda and validateZippedAsset are only captured here and are used when the
        /// pipeline runs. baseUri is joined with "/catalog.sig" and "/catalog.db.zip", so a
        /// trailing slash in it would produce a double slash in both URLs.
        /// </summary>
        public KeyframeUpdate(CatalogInfo info,
                              string baseUri,
                              DirectoryInfo catalogDirectory,
                              IRemoteApi remoteApi,
                              ISqliteDbManager dbManager,
                              IEnumerable<PublicationAddendum> addenda,
                              ValidateAsset validateZippedAsset)
        {
            _catalogDirectory = catalogDirectory;
            _dbManager = dbManager;

            // AsObservable hides the Subject, so outside code can listen but cannot raise the swap
            // signal itself.
            this.FileSwapStarting = _swapStarted.AsObservable();
            // Parsed eagerly, so a Created string that DateTimeOffset.Parse cannot read throws
            // from the constructor rather than from ApplyUpdate.
            this.CreationDate = DateTimeOffset.Parse(info.Created);
            this.SizeBytes = ( ulong )info.Size;
            // Defer delays creating the Pending folder until connection. CreateDirectory reuses an
            // existing folder, so files left from an earlier attempt get moved in with the new
            // ones. Stages pass a CatalogUpdateException, with null for success, and the next
            // stage is chained with SelectOnSuccess. A failed signature download becomes
            // KeyframeProcessFailed. A failed zip download becomes InvalidSignature for
            // InvalidSignatureException and KeyframeDownloadFailed otherwise. Replay(1) keeps the
            // outcome for subscribers who arrive after it completes.
            this.ApplyUpdate = Observable.Defer(() => Observable.Return(Directory.CreateDirectory(Path.Combine(
                     _catalogDirectory.FullName,
                     "Pending"))))
                                         .SelectMany(pendingDirectory => remoteApi
                                                                         .DownloadFile(
                                                                              $"{baseUri}/catalog.sig",
                                                                              pendingDirectory)
                                                                         .Select(_ => ( CatalogUpdateException )null)
                                                                         .Catch<CatalogUpdateException,
                                                                             Exception>(ex => Observable
                                                                                               .Return(
                                                                                                     new
                                                                                                     CatalogUpdateException
                                                                                                     (CatalogUpdateError
                                                                                                      .KeyframeProcessFailed,
                                                                                                      "downloading signature file",
                                                                                                      ex)))
                                                                         .SelectOnSuccess(() => remoteApi
                                                                                                .DownloadZip($"{baseUri}/catalog.db.zip",
                                                                                                             pendingDirectory,
                                                                                                             validateZippedAsset)
                                                                                                .Select(_ =>
                                                                                                            ( CatalogUpdateException )
                                                                                                            null))
                                                                         .Catch<CatalogUpdateException,
                                                                             Exception>(ex => Observable.Return(new CatalogUpdateException(
                                                                                                                 ex is
                                                                                                                 InvalidSignatureException
                                                                                                                     ? CatalogUpdateError
                                                                                                                       .InvalidSignature
                                                                                                                     : CatalogUpdateError
                                                                                                                       .KeyframeDownloadFailed,
                                                                                                                 "downloading signature file",
                                                                                                                 ex)))
                                                                         .SelectOnSuccess(() =>
                                                                         {
                                                                             // Raised before anything in the live folder is
                                                                             // touched, so listeners hear of the swap while the
                                                                             // old database is still in place.
                                                                             _swapStarted.OnNext(Unit.Default);

                                                                             // The old catalog.db is removed through the database
                                                                             // manager before the loop below deletes its file.
                                                                             return Observable.FromAsync(() => _dbManager
                                                                                                             .RemoveAsync(Path
                                                                                                                           .Combine(
                                                                                                                                 _catalogDirectory
                                                                                                                                 .FullName,
                                                                                                                                 "catalog.db")))
                                                                                              .SelectMany(async _ =>
                                                                                              {
                                                                                                  // Only top-level files are deleted; EnumerateFiles
                                                                                                  // does not descend, so the Pending subfolder and its
                                                                                                  // downloads survive this loop.
                                                                                                  foreach (var file in
                                                                                                      _catalogDirectory
                                                                                                          .EnumerateFiles())
                                                                                                  {
                                                                                                      // A delete or move failure from here on is wrapped
                                                                                                      // as KeyframeProcessFailed by the last Catch, and by
                                                                                                      // then the live folder may already be partly
                                                                                                      // emptied.
                                                                                                      file.Delete();
                                                                                                  }

                                                                                                  // Refresh drops the DirectoryInfo's cached state
                                                                                                  // after the deletions.
                                                                                                  _catalogDirectory.Refresh();

                                                                                                  // Every pending file, not only catalog.db, moves
                                                                                                  // into the live folder under the same name, which
                                                                                                  // leaves Pending empty afterwards.
                                                                                                  foreach (var file in
                                                                                                      pendingDirectory
                                                                                                          .EnumerateFiles())
                                                                                                  {
                                                                                                      var destPath = Path.Combine(
                                                                                                          _catalogDirectory
                                                                                                              .FullName,
                                                                                                          file.Name);
                                                                                                      // MoveTo throws if the destination file exists; the
                                                                                                      // deletion loop above has already cleared all
                                                                                                      // top-level files.
                                                                                                      file.MoveTo(destPath);

                                                                                                      // Only the database is opened and post-processed;
                                                                                                      // the signature file and any other files are just
                                                                                                      // moved.
                                                                                                      if (file.Name == "catalog.db")
                                                                                                      {
                                                                                                          // Opened read-write with schemaManagement null so
                                                                                                          // that the addenda and indexes can be written into
                                                                                                          // the swapped-in database.
                                                                                                          var db = await _dbManager
                                                                                                               .GetReadWriteAsync(
                                                                                                                   destPath,
                                                                                                                   schemaManagement: null)
                                                                                                               .ConfigureAwait(
                                                                                                                   false);
                                                                                                          // Goes through the injectable factory, which by
                                                                                                          // default wraps the database in a
                                                                                                          // CatalogQueryProvider.
                                                                                                          var queries =
                                                                                                              _createQueryProvider(
                                                                                                                  db);

                                                                                                          // Apply addenda
                                                                                                          if (addenda.Any())
                                                                                                          {
                                                                                                              // Any failure here becomes AddendaDidNotApply, and
                                                                                                              // the final Catch passes CatalogUpdateException
                                                                                                              // through unchanged, so the subscriber sees this
                                                                                                              // category.
                                                                                                              try
                                                                                                              {
                                                                                                                  await queries
                                                                                                                      .ApplyAddenda(
                                                                                                                          addenda);
                                                                                                              }
                                                                                                              catch (Exception ex)
                                                                                                              {
                                                                                                                  throw new
                                                                                                                      CatalogUpdateException(
                                                                                                                        CatalogUpdateError
                                                                                                                        .AddendaDidNotApply,
                                                                                                                        "applying addenda to keyframe",
                                                                                                                        ex);
                                                                                                              }
                                                                                                          }

                                                                                                          // Add indexes to speed up queries
                                                                                                          await queries.ApplyIndexes();
                                                                                                      }
                                                                                                  }

                                                                                                  // Reaching this point means every file moved and the
                                                                                                  // database was prepared, so the stage reports
                                                                                                  // success as null.
                                                                                                  return ( CatalogUpdateException )null;
                                                                                              });
                                                                         })
                                                                         .Catch<CatalogUpdateException, Exception>(ex => Observable.Return(
                                                                                                                     ex as
                                                                                                                     CatalogUpdateException ??
                                                                                                                     new
                                                                                                                     CatalogUpdateException
                                                                                                                     (CatalogUpdateError
                                                                                                                      .KeyframeProcessFailed,
                                                                                                                      "moving pending files",
                                                                                                                      ex))))
                                         .Select(error =>
                                         {
                                             // Turns a carried error back into OnError, so a
                                             // failed stage reaches subscribers as its
                                             // CatalogUpdateException and a success as Unit.
                                             if (error != null)
                                             {
                                                 throw error;
                                             }

                                             return Unit.Default;
                                         })
                                         .Replay(1);
        }

        /// <summary>
        /// Observers must subscribe before connecting ApplyUpdate, because the underlying Subject
        /// does not replay the signal.
        /// </summary>
        public IObservable<Unit> FileSwapStarting { get; }

        public DateTimeOffset CreationDate { get; }

        /// <summary>
        /// Taken from the catalog info before any download, so it describes the keyframe as
        /// advertised.
        /// </summary>
        public ulong SizeBytes { get; }

        /// <summary>
        /// Nothing runs until Connect; with Replay(1) a finished update keeps its last emitted
        /// result for later subscribers.
        /// </summary>
        public IConnectableObservable<Unit> ApplyUpdate { get; }

        // big hack to allow unit tests to inject a mock query provider.
        internal void SetQueryProviderFactory(Func<IWritableSqliteDb, ICatalogQueryProvider> factory)
        {
            // The pipeline reads the field when it reaches catalog.db, so a factory set any time
            // before that step, such as before connecting, takes effect.
            _createQueryProvider = factory;
        }
    }
}
