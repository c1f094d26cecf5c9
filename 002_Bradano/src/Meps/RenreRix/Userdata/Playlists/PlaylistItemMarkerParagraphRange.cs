namespace Bradano.Meps.RenreRix.Userdata.Playlists
{
    /// <summary>
    /// Represents a range of paragraphs that should be highlighted for a given playlist marker.
    /// </summary>
    public sealed class PlaylistItemMarkerParagraphRange
    {
        /// <summary>
        /// A special MarkerRelativeIndex value that indicates a paragraph is not mapped 
        /// to a subtitle marker (this may occur when a subtitle refers to a range of
        /// paragraphs and only one paragraph is yielded to be displayed).
        /// </summary>
        public const uint NotMappedToParagraph = uint.MaxValue;

        /// <summary>
        /// No validation: a ParagraphCount of zero or a start plus count past uint.MaxValue is
        /// accepted as is.
        /// </summary>
        public PlaylistItemMarkerParagraphRange(uint mepsDocumentId, uint startParagraphIndex, uint paragraphCount, uint markerIndexInFirstParagraph)
        {
            MepsDocumentId = mepsDocumentId;
            StartParagraphIndex = startParagraphIndex;
            ParagraphCount = paragraphCount;
            // Use NotMappedToParagraph here for a paragraph covered by an earlier subtitle's
            // range, so no subtitle number is shown for it.
            MarkerRelativeIndex = markerIndexInFirstParagraph;
        }

        public uint MepsDocumentId { get; }
        public uint StartParagraphIndex { get; }
        public uint ParagraphCount { get; }

        /// <summary>
        /// The subtitle index relative to the PlaylistMarker.
        /// </summary>
        /// <remarks>
        /// This field can be used to display a corresponding subtitle number that is mapped a paragraph.
        /// In this example, subtitle 2 began on paragraph 2, but indicated that it spans through paragraph 8. 
        /// Subtitle 3 also began on paragraph 8 and shows the number 3 along with the paragraph.
        /// Paragraph 7 was not mapped to a Subtitle since it was included as part of subtitle 2 so it's
        /// subtitle index should be set to PlaylistItemMarkerParagraphRange.NotMappedToParagraph.
        /// </remarks>
        public uint MarkerRelativeIndex { get; }
    }
}
