/*
 * Creates JPEG thumbnails from a video by passing the source, offsets, size and quality to
 * ThumbnailTools. By default they are 445 by 250 pixels at quality 80.
 */
using Bradano.Meps.XPlat.Media.Models;
using Bradano.Meps.XPlat.Media.Utilities;
using System;
using System.Threading.Tasks;
using System.IO;
using System.Collections.Generic;

namespace Bradano.RenreRix.Services.Extensions
{
	public static class VideoSourceEx
	{
		const int VideoThumbnailWidth = 445;
		const int VideoThumbnailHeight = 250;
		const int JpegCompressionQuality = 80;

		/// <summary>
		/// Takes one frame at the given offset and returns it as a stream.
		/// </summary>
		public static Task<Stream> CreateThumbnailAsync(
			   this VideoSource source
			 , TimeSpan offset
			 , int width = VideoThumbnailWidth
			 , int height = VideoThumbnailHeight
			 , int compression = JpegCompressionQuality
		) => ThumbnailTools.CreateAsync(source, offset, width, height, compression);

		/// <summary>
		/// Takes one frame per dictionary entry, and the results are keyed by the same caller keys
		/// as the offsets.
		/// </summary>
		public static Task<IDictionary<T, Stream>> CreateThumbnailsAsync<T>(
			   this VideoSource source
			 , Dictionary<T, TimeSpan> offsets
			 , int width = VideoThumbnailWidth
			 , int height = VideoThumbnailHeight
			 , int compression = JpegCompressionQuality
		) => ThumbnailTools.CreateAsync(source, offsets, width, height, compression);
	}
}
