/*
 * A favourite that the user can reorder and that can remove itself asynchronously.
 */
using System.Threading.Tasks;
using Bradano.Meps.RenreRix.Userdata.Operations;

namespace Bradano.Meps.RenreRix.Userdata.Favorites
{
    public interface IFavorite<T> : IUserOrderable<T>
    {
        Task RemoveAsync();
    }
}
