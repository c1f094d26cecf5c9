using System.Threading.Tasks;

namespace Bradano.Galrinix.XPlat.Core.FileBrokerage
{
    /// <summary>
    /// Lets a resource be closed without blocking the caller.
    /// </summary>
    public interface IAsyncCloseable
    {
        Task CloseAsync();
    }
}
