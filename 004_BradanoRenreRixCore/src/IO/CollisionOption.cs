namespace Bradano.RenreRix.Core.IO
{
    /// <summary>
    /// OpenIfExists is explicitly 3. Changing a value alters the integer that member stands for.
    /// </summary>
    public enum CollisionOption
    {
        FailIfExists,
        ReplaceExisting,
        GenerateUniqueName,
        OpenIfExists = 3,
        RenameExisting,

        // Other names callers use for the same options.
        OpenExisting = OpenIfExists,
        Overwrite = ReplaceExisting
    }
}
