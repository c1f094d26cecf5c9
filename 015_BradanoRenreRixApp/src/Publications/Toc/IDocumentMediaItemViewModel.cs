using System;
using System.ComponentModel;
using Bradano.RenreRix.App.Media;

namespace Bradano.RenreRix.App.Publications.Toc
{
    /// <summary>
    /// The video of a publication's document, listed in the publication's contents.
    /// </summary>
    public interface IDocumentMediaItemViewModel : INotifyPropertyChanged, IDisposable
    {
        string Image { get; }
        string DocumentFeatureTitle { get; }
        double? Duration { get; }
        IMediaItemViewModel MediaItem { get; }
        /// <summary>
        /// Starts the lookups that tell whether the video has an update.
        /// </summary>
        void ConnectRemoteState();
    }
}
