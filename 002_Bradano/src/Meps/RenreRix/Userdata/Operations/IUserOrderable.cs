/*
 * Wraps an item together with the positions it can be reordered to.
 */
using System.Collections.Generic;

namespace Bradano.Meps.RenreRix.Userdata.Operations
{
    public interface IUserOrderable<T>
    {
        T Item { get; }
        IReadOnlyList<IReorderOption> GetReorderOptions();
    }
}
