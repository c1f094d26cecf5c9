namespace Bradano.RenreRix.Core.Resources
{
    /// <summary>
    /// Turns a value into the text shown to the user, optionally filled with details from a
    /// parameter.
    /// </summary>
    public interface IUIStringResolver<TEnum, TParam>
    {
        string Resolve(TEnum resolveFrom);

        string Resolve(TEnum resolveFrom, TParam param);
    }
}
