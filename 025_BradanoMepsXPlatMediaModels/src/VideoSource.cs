namespace Bradano.Meps.XPlat.Media.Models
{
    using System;

    /// <summary>
    /// Contains source, meta, and resolution information.
    /// </summary>
    public class VideoSource : IMediaSource, IEquatable<VideoSource>
    {
        /// <summary>
        /// Creates a new instance of <see cref="VideoSource"/> from an absolute path and label.
        /// Labels are displayed when applicable below video when selecting an alternative resolution.
        /// </summary>
        /// <param name="path">Absolute path.</param>
        /// <param name="label">Resolution label.</param>
        public VideoSource(string path, string label)
        {
            // Path is checked before label, so when both are null the exception names path.
            Path = path ?? throw new ArgumentNullException(nameof(path));
            Label = label ?? throw new ArgumentNullException(nameof(label));
            // Only http and https absolute URIs count as remote; other paths leave RemoteUri null.
            IsRemote = path.IsRemoteUri(out var remoteUri);
            RemoteUri = remoteUri;
        }

        /// <summary>
        /// Creates a new instance of <see cref="VideoSource"/> from an absolute path and an empty label.
        /// <para/>For general video playback, no resolution label is used.
        /// </summary>
        /// <param name="path">Absolute path.</param>
        private VideoSource(string path)
        {
            // Reached only through the implicit string conversion, so a null string converted to
            // VideoSource throws here.
            Path = path ?? throw new ArgumentNullException(nameof(path));
            // An empty label marks a source without a resolution choice; the public constructor
            // never allows a null label.
            Label = "";
            IsRemote = path.IsRemoteUri(out var remoteUri);
            RemoteUri = remoteUri;
        }

        /// <summary>
        /// Absolute path to the file.
        /// </summary>
        public string Path { get; }

        /// <summary>
        /// Determines whether or not remote path.
        /// </summary>
        public bool IsRemote { get; }

        /// <summary>
        /// System Uri.
        /// </summary>
        public Uri RemoteUri { get; private set; }

        /// <summary>
        /// Resolution Label, i.e. "1080p", "720p", or "360p".
        /// </summary>
        public string Label { get; }

        /// <summary>
        /// Implicit path conversion.
        /// </summary>
        /// <param name="path">Absolute path.</param>
        public static implicit operator VideoSource(string path) => new VideoSource(path);

        /// <summary>
        /// Implicit path conversion.
        /// </summary>
        /// <param name="source">Video source.</param>
        public static implicit operator string(VideoSource source) => source.Path;

        /// <summary>
        /// Determines whether paths are equal.
        /// </summary>
        /// <param name="other">Another <see cref="VideoSource"/>.</param>
        public bool Equals(VideoSource other) => other != null && Path.Equals(other.Path);

        /// <summary>
        /// Determines whether paths are equal.
        /// </summary>
        /// <param name="obj">Another <see cref="VideoSource"/>.</param>
        public override bool Equals(object obj)
        {
            // Only Path is compared, so sources that differ only by Label are equal, and a set
            // keyed on VideoSource keeps just one resolution per path.
            if (obj is VideoSource source)
            {
                return Equals(source);
            }
            return false;
        }

        /// <summary>
        /// Gets the hash code for a source based on its path.
        /// </summary>
        public override int GetHashCode() => Path.GetHashCode();

        /// <summary>
        /// Human readable output.
        /// </summary>
        public override string ToString() => Path;
    }
}
