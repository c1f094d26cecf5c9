/*
 * Carries the descriptive fields of an audio or video file; RegisterMediaAsync writes the
 * interface members into the Media table.
 */
using System;

namespace Bradano.RenreRix.Meps.JWMedia
{
    /// <summary>
    /// What is known of a media file before it is installed; the media collection keeps it with
    /// the file's card.
    /// </summary>
    public interface IMediaMetadata
    {
        MediaSource Source { get; }
        string Title { get; }

        /// <summary>
        /// Seconds.
        /// </summary>
        double Duration { get; }
        long FileSize { get; }
        string Checksum { get; }
        string DownloadUrl { get; }
        DateTimeOffset? ModifiedDateTime { get; }
    }

    /// <summary>
    /// All members are settable. Label, MimeType, BookNumber, Track, BitRate and
    /// SpecialtyDescription are not part of IMediaMetadata and are not written by the media
    /// collection.
    /// </summary>
    public abstract class MediaMetadata : IMediaMetadata
    {
        public MediaSource Source { get; set; }
        public string Title { get; set; }
        public string Label { get; set; }
        public string MimeType { get; set; }
        public double Duration { get; set; }
        public long FileSize { get; set; }
        public string Checksum { get; set; }
        public string DownloadUrl { get; set; }
        public DateTimeOffset? ModifiedDateTime { get; set; }
        public int BookNumber { get; set; }
        public int Track { get; set; }
        public double BitRate { get; set; }
        public string SpecialtyDescription { get; set; }
    }

    public sealed class AudioMetadata : MediaMetadata
    {
    }

    public sealed class VideoMetadata : MediaMetadata
    {
        /// <summary>
        /// Of these video fields, only FrameHeight is stored with a registered file; other metadata
        /// types store 0 instead.
        /// </summary>
        public int FrameHeight { get; set; }
        public int FrameWidth { get; set; }
        public double FrameRate { get; set; }
        public bool IsSubtitled { get; set; }
    }
}
