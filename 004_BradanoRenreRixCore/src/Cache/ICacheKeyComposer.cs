/*
 * Builds the per-type keys KeyValueStore stores under, and the suffix GetAllAsync matches.
 */
namespace Bradano.RenreRix.Core.Cache
{
    public interface ICacheKeyComposer
    {
        string GetWildcard<T>();
        string ComposeKey<T>(string userSuppliedKey);
    }
}
