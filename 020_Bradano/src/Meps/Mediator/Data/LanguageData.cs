using System.Collections.Generic;

namespace Bradano.Meps.Mediator.Data
{
    /// <summary>
    /// One language's downloaded catalog, as read from the remote store and written to the local one.
    /// </summary>
    internal sealed class LanguageData
    {
        internal LanguageData(Language language, List<Category> categories, List<MediaItem> mediaItems)
        {
            Language = language;
            Categories = categories;
            MediaItems = mediaItems;
        }

        internal Language Language { get; }

        internal List<Category> Categories { get; }

        internal List<MediaItem> MediaItems { get; }
    }
}
