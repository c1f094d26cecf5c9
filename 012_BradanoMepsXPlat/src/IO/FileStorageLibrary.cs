namespace Bradano.Meps.XPlat.IO {
    /// <summary>
    /// The media libraries storage locations are kept for. Callers name the video and audio
    /// libraries several ways; each spelling stands for the same library.
    /// </summary>
    public enum FileStorageLibrary {
        Video,
        Audio,
        LocalStorage,
        Videos = Video,
        VideosFolder = Video,
        RenreRixMediaFiles = Video,
        JwMedia = Video,
        AudioFolder = Audio,
        Documents = LocalStorage
    }
}
