/*
 * Runs one-time data migrations after an app update, choosing them by comparing the previously
 * installed build revision against fixed thresholds. UpgradeBuildRevisionSettings is a static
 * helper that replaces a stored version string with a build-revision setting. OnAppInstalledAsync
 * starts the migrations from the upgrade service and awaits the asynchronous ones together.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommonServiceLocator;
using Plugin.Settings.Abstractions;
using Splat;
using Validation;
using Bradano.RenreRix.Core.Settings;
using Xamarin.Essentials;
using Xamarin.Essentials.Interfaces;

namespace Bradano.RenreRix.Services.Core
{
    public class AppInstallationService : IAppInstallationService, IEnableLogger
    {
        private readonly IAppUpgradeService _appUpgradeService;
        private readonly IDeviceInfo _deviceInfo;

        /// <summary>
        /// Both dependencies are optional, and a null argument is resolved from the global service
        /// locator.
        /// </summary>
        public AppInstallationService(IAppUpgradeService appUpgradeService = null, IDeviceInfo deviceInfo = null)
        {
            _appUpgradeService = appUpgradeService ?? ServiceLocator.Current.GetInstance<IAppUpgradeService>();
            _deviceInfo = deviceInfo ?? ServiceLocator.Current.GetInstance<IDeviceInfo>();
        }
        
        /// <summary>
        /// Acts only when the build-revision key is absent, so later calls change nothing. A
        /// parsable version has its Build component stored: "2.3.1500.0" gives 1500, while "2.3"
        /// parses with Build -1, which is stored as is. The version key is removed even when
        /// parsing fails.
        /// </summary>
        public static void UpgradeBuildRevisionSettings(ISettings settings, string buildRevisionKey, string versionKey)
        {
            if (settings.Contains(buildRevisionKey))
            {
                return;
            }

            if (settings.Contains(versionKey))
            {
                if (Version.TryParse(settings.GetValueOrDefaultSafely(versionKey, (string)null), out var version))
                {
                    settings.AddOrUpdateValue(buildRevisionKey, version.Build);
                }

                settings.Remove(versionKey);
            }
        }

        /// <summary>
        /// A previous revision of 0 marks a first run and skips every migration. Otherwise each
        /// step runs when the old build is at or below its threshold, so older builds get more
        /// steps: from 50000, only the inbox cleanup, the image cache deletion and the folder move
        /// apply. The cellular setting migration runs synchronously, and a failure in any collected
        /// task surfaces when Task.WhenAll completes.
        /// </summary>
        public async Task OnAppInstalledAsync(long previousBuildRevision, long currentBuildRevision)
        {
            Requires.Argument(currentBuildRevision > 0, nameof(currentBuildRevision), "The current build id must be set.");
            List<Task> tasks = new List<Task>();
            if (previousBuildRevision == 0)
            {
                // Initial load, either from upgrade or fresh installation.
                return;
            }

            if (_deviceInfo.Platform == DevicePlatform.iOS && previousBuildRevision <= 33165)
            {
                tasks.Add(_appUpgradeService.MigrateMediaCollectionFilePathsAsync());
                tasks.Add(_appUpgradeService.MigratePublicationCollectionFilePathsAsync());
            }

            if (previousBuildRevision <= 33165)
            {
                _appUpgradeService.MigrateDownloadOverCellularSetting();
            }

            if (previousBuildRevision <= 47126)
            {
                tasks.Add(_appUpgradeService.BackfillMepsBuildNumberAsync());
            }

            if (previousBuildRevision <= 42116)
            {
                tasks.Add(_appUpgradeService.CorrectTrackZeroesWhichShouldBeNegativeOnesAsync());
            }

            if (previousBuildRevision <= 76923)
            {
                tasks.Add(_appUpgradeService.CleanUpiOSDocumentsInboxAsync());
            }

            if (previousBuildRevision <= 111962)
            {
                tasks.Add(_appUpgradeService.DeleteOutdatedImageCache());
            }

            if (previousBuildRevision <= 117352)
            {
                tasks.Add(_appUpgradeService.MoveFoldersOutOfDocumentsiOS());
            }

            await Task.WhenAll(tasks).ConfigureAwait(false);
        }
    }
}
