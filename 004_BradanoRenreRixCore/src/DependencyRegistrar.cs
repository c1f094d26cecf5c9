using System.Globalization;
using System.Net.Http.Headers;
using Splat;
using Xamarin.Essentials.Implementation;
using Xamarin.Essentials.Interfaces;
using Bradano.Meps.XPlat.IO;

namespace Bradano.RenreRix.Core
{
    /// <summary>
    /// Registers the device-level services every other registrar builds on: the file storage and
    /// the app package in it, the preferences and the user agent sent with the app's requests.
    /// </summary>
    public static class DependencyRegistrar
    {
        public const string ProductName = "RenreRix";

        public static void Register(IMutableDependencyResolver resolver)
        {
            resolver.RegisterLazySingleton(() => FileStorage.Create(), typeof(IFileStorage));
            resolver.RegisterLazySingleton(() => Locator.Current.GetService<IFileStorage>().AppPackage, typeof(IAppPackage));
            resolver.RegisterLazySingleton(() => new PreferencesImplementation(), typeof(IPreferences));
            resolver.RegisterLazySingleton(
                () => new ProductInfoHeaderValue(ProductName, Locator.Current.GetService<IAppPackage>().BuildRevision.ToString(CultureInfo.InvariantCulture)),
                typeof(ProductInfoHeaderValue));
        }
    }
}
