namespace Bradano.Meps.XPlat.Media.Models
{
    using System;

    /// <summary>
    /// Respresents a media viewer with source state auto-loading and reporting built-in.
    /// </summary>
    public interface IViewer
    {
        /// <summary>
        /// Source media; previews supported image formats.
        /// </summary>
        ImageSource Source { get; }

        /// <summary>
        /// Represents the minimum zoom value.
        /// </summary>
        double MinimumZoom { get; }

        /// <summary>
        /// Represents the maximum zoom value.
        /// </summary>
        double MaximumZoom { get; }

        /// <summary>
        /// Represents the default zoom value when not in zoomed state.
        /// </summary>
        double Zoom { get; }

        /// <summary>
        /// Raised when the currently active source is changed.
        /// </summary>
        IObservable<ImageSource> SourceChanged { get; }

        /// <summary>
        /// Raised when the source's state has changed.
        /// </summary>
        IObservable<SourceState> SourceStateChanged { get; }

        /// <summary>
        /// Raised when a viewer event occurs, such as a transport control is used.
        /// </summary>
        IObservable<ViewerEvent> ViewerEvents { get; }
    }
}
