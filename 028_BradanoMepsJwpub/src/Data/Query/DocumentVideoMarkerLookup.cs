/*
 * Holds the video markers of each paragraph of each document in a read-only dictionary. Its
 * constructor is internal, so only this assembly can build one.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Bradano.Meps.Jwpub.Entity;

namespace Bradano.Meps.Jwpub.Data.Query
{
    /// <summary>
    /// The video markers of each paragraph, by document.
    /// </summary>
    public sealed class DocumentVideoMarkerLookup : ReadOnlyDictionary<MepsDocumentId, IReadOnlyDictionary<ParagraphIndex, IReadOnlyList<VideoMarker>>>
    {
        /// <summary>
        /// ReadOnlyDictionary wraps the given dictionary without copying it, so later changes to
        /// that dictionary show through.
        /// </summary>
        internal DocumentVideoMarkerLookup(IDictionary<MepsDocumentId, IReadOnlyDictionary<ParagraphIndex, IReadOnlyList<VideoMarker>>> markers)
            : base(markers)
        {
        }
    }
}
