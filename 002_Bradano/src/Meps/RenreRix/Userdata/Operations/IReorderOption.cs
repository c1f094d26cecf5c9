/*
 * A candidate position that can be chosen asynchronously.
 */
using System.Threading.Tasks;

namespace Bradano.Meps.RenreRix.Userdata.Operations
{
    public interface IReorderOption
    {
        uint Position { get; }
        Task SelectAsync();
    }
}
