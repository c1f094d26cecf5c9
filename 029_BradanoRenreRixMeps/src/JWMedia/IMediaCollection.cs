using System.Collections.Generic;
using System.Threading.Tasks;
using Bradano.Meps.XPlat.IO;
using Bradano.RenreRix.Meps.JWPub;

namespace Bradano.RenreRix.Meps.JWMedia
{
    /// <summary>
    /// The installed media files.
    /// </summary>
    public interface IMediaCollection
    {
        /// <summary>
        /// Null when no file is installed under the key.
        /// </summary>
        Task<IMediaCard> GetMediaCardAsync(MediaKey mediaKey);

        /// <summary>
        /// The cards of the publication's media (same key symbol, language and issue) that are a T.
        /// </summary>
        Task<IEnumerable<T>> GetMediaCardsAsync<T>(IPublicationKey publicationKey) where T : IMediaCard;

        Task<IEnumerable<IMediaCard>> GetMediaCardsAsync(MediaSource source);

        /// <summary>
        /// The cards in sign languages.
        /// </summary>
        Task<IEnumerable<IMediaCard>> GetSignLanguageCards();

        Task<bool> CheckMediaExistsAsync(IPublicationKey publicationKey);

        /// <summary>
        /// Registers the installed file under the key, with what the metadata tells of it.
        /// </summary>
        Task<IMediaCard> RegisterMediaAsync(MediaKey mediaKey, IMediaMetadata mediaMetadata, IFile file);

        /// <summary>
        /// Returns the file that was registered under the key; null when none was, or it is gone.
        /// The file itself is left where it is.
        /// </summary>
        Task<IFile> TryUnregisterMediaAsync(MediaKey mediaKey);
    }
}
