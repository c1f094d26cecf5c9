/*
 * Builds keys by appending an underscore and the type's full name, so "abc" stored as
 * System.String becomes "abc_System.String".
 */
namespace Bradano.RenreRix.Core.Cache
{
    public sealed class ObjectTypeKeyComposer : ICacheKeyComposer
    {
        public string GetWildcard<T>()
        {
            return "_" + typeof(T).FullName;
        }

        public string ComposeKey<T>(string userSuppliedKey)
        {
            Validation.Requires.NotNullOrWhiteSpace(userSuppliedKey, nameof(userSuppliedKey));
            return userSuppliedKey + GetWildcard<T>();
        }
    }
}
