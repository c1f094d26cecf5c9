namespace Bradano.Meps.XPlat.IO {
    /// <summary>
    /// What to do when a file or folder of the wanted name already exists.
    /// </summary>
    public enum CollisionOption {
        FailIfExists,
        ReplaceExisting,
        OpenIfExists
    }
}
