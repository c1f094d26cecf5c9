/*
 * Maps a media file to video metadata. Checksum, download URL and modified time come from its
 * File, most other fields are copied directly, and Source is always set to one fixed MediaSource
 * value.
 */
using Bradano.Meps.PubMedia.Metadata;
using Bradano.RenreRix.Meps.JWMedia;

namespace Bradano.RenreRix.Services.Extensions
{
	public static class MediaFileEx
	{
		public static VideoMetadata ToVideoMetadata(this IMediaFile mediaFile) => new VideoMetadata
		{
			BitRate = mediaFile.BitRate,

			BookNumber = mediaFile.BookNumber,

			Checksum = mediaFile.File.Checksum,

			DownloadUrl = mediaFile.File.DownloadUrl,

			Duration = mediaFile.Duration,

			ModifiedDateTime = mediaFile.File.ModifiedDateTime,

			SpecialtyDescription = mediaFile.SpecialtyDescription,

			FileSize = mediaFile.FileSize,

			FrameHeight = mediaFile.FrameHeight,

			FrameRate = mediaFile.FrameRate,

			FrameWidth = mediaFile.FrameWidth,

			IsSubtitled = mediaFile.IsSubtitled,

			Label = mediaFile.Label,

			MimeType = mediaFile.MimeType,

			Source = MediaSource.JWOrg,

			Title = mediaFile.Title,

			Track = mediaFile.Track,
		};
	}
}
