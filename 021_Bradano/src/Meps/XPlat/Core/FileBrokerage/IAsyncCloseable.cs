/*
 * Declares an asynchronous close operation that callers can await.
 */
using System.Threading.Tasks;

namespace Bradano.Meps.XPlat.Core.FileBrokerage
{
    public interface IAsyncCloseable
    {
        Task CloseAsync();
    }
}
