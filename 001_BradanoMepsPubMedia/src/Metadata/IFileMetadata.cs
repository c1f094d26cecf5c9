/*
 * Describes one downloadable file: its checksum, download URL and optional modification time.
 */
using System;

namespace Bradano.Meps.PubMedia.Metadata
{
	public interface IFileMetadata
	{
		string Checksum { get; set; }

		string DownloadUrl { get; set; }

		DateTimeOffset? ModifiedDateTime { get; set; }
	}
}
