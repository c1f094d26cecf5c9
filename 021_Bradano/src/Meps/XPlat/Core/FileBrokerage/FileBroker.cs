/*
 * Holds the process-wide IFileBroker, created once as the Android implementation; a value set
 * through Current overrides it only within the current async flow.
 */
namespace Bradano.Meps.XPlat.Core.FileBrokerage
{
    using System.Threading;

    public static class FileBroker
    {
        static readonly AsyncLocal<IFileBroker> LocalInstance = new AsyncLocal<IFileBroker>();
        static IFileBroker _instance;

        static FileBroker()
        {
            _instance = new FileBrokerDroid();
        }

        public static IFileBroker Current
        {
            get => LocalInstance.Value ?? _instance;
            set => LocalInstance.Value = value;
        }
    }
}
