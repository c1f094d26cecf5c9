using Splat;
using Bradano.Meps.XPlat.IO;
using Bradano.RenreRix.IO;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Metrics;
using Bradano.RenreRix.Meps.Unit;

namespace Bradano.RenreRix.Meps
{
    /// <summary>
    /// Registers the Meps layer's services, kept in the data folder: the publication and media
    /// collections and the popularity contest. The MEPS unit (registered by the services
    /// registrar) and the file storage they use are resolved when each is first used.
    /// </summary>
    public static class DependencyRegistrar
    {
        public static void Register(IMutableDependencyResolver resolver)
        {
            resolver.RegisterLazySingleton(
                () => new PublicationCollection(RenviniaFileStorage.DataFolderPath, Locator.Current.GetService<IMepsUnit>()),
                typeof(IPublicationCollection));
            resolver.RegisterLazySingleton(
                () => new MediaCollection(RenviniaFileStorage.DataFolderPath, Locator.Current.GetService<IMepsUnit>(), Locator.Current.GetService<IFileStorage>()),
                typeof(IMediaCollection));
            resolver.RegisterLazySingleton(() => new PopularityContest(RenviniaFileStorage.DataFolderPath), typeof(IPopularityContest));
        }
    }
}
