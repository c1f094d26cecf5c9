/*
 * FFImageLoading configuration that sizes the memory cache from device RAM, reuses a shared HTTP
 * client, and sends downloads through CustomDownloadCache with catalog authentication.
 */
using System;
using Bradano.RenreRix.Core.Utilities;
using Bradano.RenreRix.Services.Catalog;
using Bradano.Meps.XPlat.Plugins;

namespace Bradano.RenreRix.Forms.ImageLoading
{
    public class CustomConfiguration : FFImageLoading.Config.Configuration
    {
        public const string CacheFolderName = "ImageLoaderCache";

        public CustomConfiguration(ICatalogAuthentication catalogAuthentication = null, IDevice device = null)
        {
            // Dependencies left null are fetched from the global service locator, so the
            // parameterless form needs it set up first.
            catalogAuthentication = catalogAuthentication ?? CommonServiceLocator.ServiceLocator.Current.GetInstance<ICatalogAuthentication>();
            device = device ?? CommonServiceLocator.ServiceLocator.Current.GetInstance<IDevice>();

            // For example, a TotalRam of 4,000,000,000 gives 40,000,000, and the int cast drops
            // any fraction.
            MaxMemoryCacheSize = (int)(device.TotalRam * 0.01); // 1% of total RAM
            HttpClient = Bradano.Meps.XPlat.Plugins.HttpClient.UserDefinedInstance;
            DownloadCache = new CustomDownloadCache(catalogAuthentication, this);
            DiskCacheDuration = TimeSpan.FromDays(3650);
        }
    }
}
