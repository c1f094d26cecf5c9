/*
 * Builds media keys from mediator media items and turns issue tag numbers from several sources
 * into a mediator issue date. ToMediaKey fills a builder. A missing language or track becomes -1,
 * and a missing issue date or document id becomes the default value. Every issue-date overload
 * returns null when the tag is zero or absent. Otherwise they all share one rule that drops the
 * last two digits of an eight-digit tag.
 */
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.Unit;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.RenreRix.Userdata.Locations;
using Bradano.Meps.Mediator.Entity;
using Bradano.Meps.PubMedia;
using MediaType = Bradano.RenreRix.Meps.JWMedia.MediaType;

namespace Bradano.RenreRix.Services.Mediator
{
    public static class MediatorEx
    {
        /// <summary>
        /// Gets a <see cref="MediaKey.Builder"/> describing the given mediator media item.
        /// </summary>
        public static MediaKey.Builder ToMediaKey(this Bradano.Meps.Mediator.Entity.IMediaItem mediatorItem, IMepsUnit mepsUnit)
        {
            var mediaKeyBuilder = new MediaKey.Builder();

            var languageString = mediatorItem.LanguageSymbol;
            // A null language symbol becomes -1 without consulting the unit; otherwise the unit
            // resolves the symbol and its Id is cast to int.
            mediaKeyBuilder.MepsLanguage = languageString is null ? -1 : (int)mepsUnit.GetLanguage(languageString).Id;

            mediaKeyBuilder.IssueTagNumber = mediatorItem.IssueDate 
                ?? default;

            mediaKeyBuilder.KeySymbol = mediatorItem.PubSymbol;
            // The media type is the item's own.
            mediaKeyBuilder.MediaType = mediatorItem.Type == Bradano.Meps.Mediator.Entity.MediaType.Audio ? MediaType.Audio : MediaType.Video;

            mediaKeyBuilder.MepsDocumentId = mediatorItem.DocumentId
                ?? default;

            // A missing track becomes -1, so track 0 stays distinct from no track.
            mediaKeyBuilder.Track = mediatorItem.Track.HasValue ? mediatorItem.Track.GetValueOrDefault() : -1;

            return mediaKeyBuilder;
        }

        public static int? GetMediatorIssueDate(this MediaKey mediaKey)
        {
            return mediaKey.IssueTagNumber != default
                ? GetMediatorIssueDate(mediaKey.IssueTagNumber)
                : default(int?);
        }

        public static int? GetMediatorIssueDate(this Multimedia multimedia)
        {
            return multimedia.IssueTagNumber != default
                ? GetMediatorIssueDate((int)multimedia.IssueTagNumber)
                : default(int?);
        }

        public static int? GetMediatorIssueDate(this MediatorLocation location)
        {
            // A null IssueTagNumber and a zero one both yield null.
            return location.IssueTagNumber is uint issueTagNumber && issueTagNumber != default
                ? GetMediatorIssueDate((int)issueTagNumber)
                : default(int?);
        }

        private static int GetMediatorIssueDate(int issueTagNumber)
        {
            // For example, 20140800 has eight digits and becomes 201408, while 201408 is returned
            // unchanged.
            return issueTagNumber.ToString().Length != 8 
                ? issueTagNumber
                : issueTagNumber / 100;
        }
    }
}
