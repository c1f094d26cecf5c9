/*
 * Exposes a single value of type T named SearchKey.
 */
namespace Bradano.RenreRix.Core.Utilities
{
    public interface ISearchable<T>
    {
        T SearchKey { get; }
    }
}
