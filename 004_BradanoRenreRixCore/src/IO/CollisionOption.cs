namespace Bradano.RenreRix.Core.IO
{
    /// <summary>
    /// OpenIfExists is explicitly 3, leaving 2 unassigned. Changing it alters the integer this
    /// member stands for.
    /// </summary>
    public enum CollisionOption
    {
        FailIfExists,
        ReplaceExisting,
        OpenIfExists = 3
    }
}
