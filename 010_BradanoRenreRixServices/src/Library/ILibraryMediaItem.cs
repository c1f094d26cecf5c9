using System;
using Bradano.RenreRix.Meps.JWMedia;

namespace Bradano.RenreRix.Services.Library
{
	/// <summary>
	/// A media library item
	/// </summary>
	public interface ILibraryMediaItem : ILibraryItem
	{
		/// <summary>
		/// The catalog media card this item was built from.
		/// </summary>
		IMediaCard MediaCard { get; }

		/// <summary>
		/// Identifies the media, and is the key accepted by the single-item and language-agnostic
		/// lookups.
		/// </summary>
		MediaKey MediaKey { get; }

		/// <summary>
		/// Whether the media is audio or not.
		/// </summary>
		bool IsAudio { get; }

		/// <summary>
		/// Whether the media is video or not.
		/// </summary>
		bool IsVideo { get; }

		/// <summary>
		/// The playback duration of the library media item.
		/// </summary>
		TimeSpan Duration { get; }

		/// <summary>
		/// The frame width of the media.
		/// </summary>
		int FrameWidth { get; }

		/// <summary>
		/// The frame height of the media.
		/// </summary>
		int FrameHeight { get; }

		/// <summary>
		/// Where the media is taken from for this item.
		/// </summary>
		MediaSource Source { get; }
	}
}
