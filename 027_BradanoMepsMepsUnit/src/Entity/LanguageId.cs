namespace Bradano.Meps.MepsUnit.Entity
{
    /// <summary>
    /// A MEPS language id; any id of the unit's Language table is a value of this type.
    /// </summary>
    public enum LanguageId
    {
        English = 0
    }
}
