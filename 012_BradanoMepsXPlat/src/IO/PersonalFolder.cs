namespace Bradano.Meps.XPlat.IO {
    /// <summary>
    /// The app-private area a storage instance is rooted at.
    /// </summary>
    public enum PersonalFolder {
        ApplicationData
    }
}
