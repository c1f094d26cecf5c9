/*
 * Read-only description of one media file from a query: bit rate, duration, size and frame data,
 * its downloadable file and markers, and the publication, book, document and track it belongs to.
 */
namespace Bradano.Meps.PubMedia.Metadata
{
	public interface IMediaFile
	{
		double BitRate { get; }

		double Duration { get; }

		long FileSize { get; }

		string MimeType { get; }

		string Title { get; }

		string Label { get; }

		IFileMetadata File { get; }

		IMarkersContainer Markers { get; }

		int FrameHeight { get; }

		double FrameRate { get; }

		int FrameWidth { get; }

		bool IsSubtitled { get; }

		string SpecialtyDescription { get; }

		int Track { get; }

		int BookNumber { get; }

		int MepsDocumentId { get; }

		string PubSymbol { get; }

		bool HasTrack { get; }
	}
}
