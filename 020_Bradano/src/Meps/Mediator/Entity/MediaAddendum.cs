using System.Collections.Generic;
using Bradano.Meps.Mediator.Data;

namespace Bradano.Meps.Mediator.Entity
{
    /// <summary>
    /// Allows filtering of <see cref="MediaItem"/> when language data is stored.
    /// </summary>
    public class MediaAddendum
    {
        public MediaAddendum(string lank, IEnumerable<string> languages)
        {
            // Lank is matched with LIKE, so a match ignores case and a value containing wildcards
            // can match several keys.
            Lank = lank;
            Languages = languages;
        }

        /// <summary>
        /// LanguageAgnosticNaturalKey
        /// </summary>
        public string Lank { get; }

        /// <summary>
        /// Language symbols. Set to null or empty to apply to all languages
        /// </summary>
        public IEnumerable<string> Languages { get; }
    }
}
