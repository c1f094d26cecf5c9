using System;

namespace Bradano.RenreRix.App.Media.Downloaded
{
    /// <summary>
    /// An installed video in the downloaded and pending-update lists.
    /// </summary>
    public interface IDownloadedMediaItemViewModel
    {
        string LanguageName { get; }
        string FileSizeLabel { get; }
        string Image { get; }
        TimeSpan Duration { get; }
        IMediaItemViewModel MediaItem { get; }
    }
}
