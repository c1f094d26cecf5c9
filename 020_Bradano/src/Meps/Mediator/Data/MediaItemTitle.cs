/*
 * Immutable pair of a language symbol and a title, compared by value: Equals requires both strings
 * to match ordinally and case-sensitively.
 */
using Bradano.Meps.Mediator.Entity;

namespace Bradano.Meps.Mediator.Data
{
    internal sealed class MediaItemTitle : IMediaItemTitle
    {
        internal MediaItemTitle(
            string languageSymbol,
            string title)
        {
            LanguageSymbol = languageSymbol;
            Title = title;
        }

        public string LanguageSymbol { get; }

        public string Title { get; }

        public override bool Equals(object obj)
        {
            if (obj is MediaItemTitle item &&
                LanguageSymbol == item.LanguageSymbol &&
                Title == item.Title)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Hashes only LanguageSymbol, which stays consistent with Equals. Titles in the same
        /// language share a hash, and a null LanguageSymbol makes this throw.
        /// </summary>
        public override int GetHashCode()
            => LanguageSymbol.GetHashCode();
    }
}
