namespace Bradano.Meps.XPlat.Media.Models
{
    using System;

    /// <summary>
    /// Contains source and image meta related information.
    /// </summary>
    public class ImageSource : IMediaSource, IEquatable<ImageSource>
    {
        /// <summary>
        /// Creates a new instance of <see cref="ImageSource"/> from an absolute path.
        /// <para/>Optionally accept a caption.
        /// Captions are displayed below video when playing a video trim.
        /// </summary>
        /// <param name="path">Absolute path.</param>
        /// <param name="caption">Caption; optional.</param>
        public ImageSource(string path, string caption = null)
        {
            // The null check must come before IsRemoteUri, which dereferences path.
            Path = path ?? throw new ArgumentNullException(nameof(path));
            Caption = caption;
            // Only http and https absolute URIs count as remote; any other path leaves RemoteUri
            // null.
            IsRemote = path.IsRemoteUri(out var remoteUri);
            RemoteUri = remoteUri;
        }

        /// <summary>
        /// Creates a new instance of <see cref="ImageSource"/> from an absolute path and a duration.
        /// </summary>
        /// <param name="path">Absolute path.</param>
        /// <param name="duration">Duration of image. Duration must be greater than zero.</param>
        public ImageSource(string path, TimeSpan duration)
        {
            // This overload sets no caption, so Caption stays null for images given a duration.
            Path = path ?? throw new ArgumentNullException(nameof(path));
            // Written as a negated greater-than so zero and negative durations both throw; the
            // other constructor leaves Duration at TimeSpan.Zero.
            if (!(duration > TimeSpan.Zero))
            {
                throw new ArgumentException("The duration must be greater than zero.", nameof(duration));
            }
            Duration = duration;
            // Runs after the duration check, so an invalid duration throws before remoteness is
            // worked out.
            IsRemote = path.IsRemoteUri(out var remoteUri);
            RemoteUri = remoteUri;
        }

        /// <summary>
        /// Absolute path to the image.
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
        /// Caption; optional.
        /// </summary>
        public string Caption { get; }

        /// <summary>
        /// Duration, if image.
        /// </summary>
        public TimeSpan Duration { get; }

        /// <summary>
        /// Implicit path conversion.
        /// </summary>
        /// <param name="path">Absolute path.</param>
        public static implicit operator ImageSource(string path) => new ImageSource(path);

        /// <summary>
        /// Implicit path conversion.
        /// </summary>
        /// <param name="source">Image source.</param>
        public static implicit operator string(ImageSource source) => source.Path;

        /// <summary>
        /// Determines whether paths are equal.
        /// </summary>
        /// <param name="other">Another <see cref="ImageSource"/>.</param>
        public bool Equals(ImageSource other) => other != null && Path.Equals(other.Path);

        /// <summary>
        /// Determines whether paths are equal.
        /// </summary>
        /// <param name="obj">Another <see cref="ImageSource"/>.</param>
        public override bool Equals(object obj)
        {
            // Equality and the hash use only Path, so two sources with the same path but different
            // captions or durations compare equal and collide in sets and dictionaries.
            if (obj is ImageSource source)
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
