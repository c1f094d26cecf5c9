using System;
using System.Collections.Generic;
using Bradano.Meps.XPlat.Http;

namespace Bradano.Meps.Mediator.Entity
{
    public interface IMediaItem
    {
        double Duration { get; }

        DateTimeOffset FirstPublished { get; }

        IImages Images { get; }
        
        /// <summary>
        /// Media item key that is common across all languages.
        /// </summary>
        string LanguageAgnosticNaturalKey { get; }
        
        /// <summary>
        /// Checksums of the media files; the converter requires them on every item.
        /// </summary>
        ISet<string> Checksums { get; }
        
        string NaturalKey { get; }
        
        string PrimaryCategory { get; }
        
        string Title { get; }

        /// <summary>
        /// The nullable numbers stay null when an item has no such value and are matched that way
        /// in lookups.
        /// </summary>
        int? DocumentId { get; }
        
        int? IssueDate { get; }
        
        /// <summary>
        /// The language of the data.
        /// </summary>
        string LanguageSymbol { get; }

        /// <summary>
        /// The language of the content itself. Generally the same as the data language, but Media Mediator
        /// supports cases where data in one language is available for content in another.
        /// </summary>
        string MediatorLanguageSymbol { get; }

        /// <summary>
        /// Together with type, document, issue date and track, finds an item without its natural
        /// key.
        /// </summary>
        string PubSymbol { get; }
        
        int? Track { get; }
        
        MediaType Type { get; }

        /// <summary>
        /// Indicates if the media item is for a convention release.
        /// </summary>
        bool IsConventionRelease { get; }
    }
}
