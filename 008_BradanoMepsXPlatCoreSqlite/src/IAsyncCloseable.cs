/*
 * Lets a database handle be shut down through an awaitable close.
 */
using System.Threading.Tasks;

namespace Bradano.Meps.XPlat.Core.Sqlite
{
    public interface IAsyncCloseable
    {
        Task CloseAsync();
    }
}
