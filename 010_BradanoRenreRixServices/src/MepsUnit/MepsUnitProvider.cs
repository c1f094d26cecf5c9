/*
 * Supplies a unit database that is loaded lazily. On first subscription it makes sure the database
 * file exists in the data folder, copying it from the app package when it is missing or an update
 * was requested. It then opens that file and pairs it with a read-only connection. Replay(1) with
 * AutoConnect runs this once and hands the result to later subscribers, so MarkForUpdate only
 * matters before that first subscription.
 */
using Bradano.RenreRix.Meps.Unit;
using System;
using System.IO;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using CommonServiceLocator;
using Bradano.Meps.XPlat.IO;
using Bradano.Meps.XPlat.Sqlite;
using Bradano.RenreRix.IO;

namespace Bradano.RenreRix.Services.MepsUnit
{
    internal sealed class MepsUnitProvider : IMepsUnitProvider
    {
        private readonly IAppPackage _appBundle;
        private readonly ISqliteDbManager _dbManager;

        /// <summary>
        /// Read only by EnsureInstallation; when set, the packaged copy overwrites any existing
        /// file.
        /// </summary>
        private bool _markForUpdate = false;

        /// <summary>
        /// Null arguments fall back to the service locator and the shared SQLite manager.
        /// </summary>
        internal MepsUnitProvider(ISqliteDbManager dbManager = null, IAppPackage appBundle = null)
        {
            _appBundle = appBundle ?? ServiceLocator.Current.GetInstance<IAppPackage>();
            _dbManager = dbManager ?? SqliteDbManager.Current;
            // The database is opened twice from the same path: once to build the unit, once as a
            // read-only connection for the wrapper.
            MepsUnit = Observable.FromAsync(EnsureInstallation)
                                 .SelectMany(dbPath => global::Bradano.Meps.MepsUnit.MepsUnit.FromSqliteDbAsync(dbPath)
                                                                         .ToObservable()
                                                                         .SelectMany(mepsUnit =>
                                                                                         _dbManager.GetReadonlyAsync(dbPath)
                                                                                                   .ToObservable()
                                                                                                   .Select(db => new global::Bradano.RenreRix.Meps.Unit.MepsUnit(mepsUnit, db))))
                                 .Replay(1)
                                 .AutoConnect();
        }


        public IObservable<IMepsUnit> MepsUnit { get; }
        
        public void MarkForUpdate() => _markForUpdate = true;

        private async Task<string> EnsureInstallation()
        {
            var dbExpectedFilePath = Path.Combine(RenviniaFileStorage.DataFolderPath, "mepsunit.db");
            // Reuses an existing file unless an update was requested.
            if (!_markForUpdate)
            {
                if (File.Exists(dbExpectedFilePath))
                {
                    return dbExpectedFilePath;
                }
            }
            var dbAssetPath = Path.Combine("MepsUnit", "mepsunit.db");
            // Resolves to the same path as dbExpectedFilePath, because GetFileName yields
            // "mepsunit.db".
            FileInfo mepsUnit = new FileInfo(Path.Combine(RenviniaFileStorage.DataFolderPath, Path.GetFileName(dbAssetPath)));
            // Deletes any previous copy before the packaged asset is written fresh.
            if (mepsUnit.Exists)
            {
                mepsUnit.Delete();
            }
            using (var installationStream = await _appBundle.OpenAppPackageFile(dbAssetPath).ConfigureAwait(false))
            using (var fileStream = mepsUnit.Create())
            {
                installationStream.CopyTo(fileStream);
            }
            return mepsUnit.FullName;
        }
    }
}
