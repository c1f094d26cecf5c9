namespace Bradano.Meps.XPlat.Media.Models
{
    using System;

    /// <summary>
    /// Contains basic media source information, whether the source is local or remote.
    /// </summary>
    public interface IMediaSource
    {
        /// <summary>
        /// Path to the source.
        /// </summary>
        string Path { get; }

        /// <summary>
        /// Determines whether or not the source is remote
        /// </summary>
        bool IsRemote { get; }

        /// <summary>
        /// Derived URI from path.
        /// </summary>
        Uri RemoteUri { get; }
    }
}
