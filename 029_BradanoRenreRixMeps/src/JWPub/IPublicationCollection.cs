using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.Jwpub.Manifest;
using Bradano.RenreRix.Meps.Unit;

namespace Bradano.RenreRix.Meps.JWPub
{
    /// <summary>
    /// The installed publications.
    /// </summary>
    public interface IPublicationCollection
    {
        IObservable<IPublicationCard> PublicationRegistered { get; }
        IObservable<IPublicationKey> PublicationUnregistered { get; }

        /// <summary>
        /// Null when the publication is not installed.
        /// </summary>
        Task<IPublicationCard> GetPublicationCardAsync(IPublicationKey publicationKey);

        Task<IEnumerable<IPublicationCard>> GetPublicationCardsAsync();
        Task<IEnumerable<IPublicationCard>> GetPublicationCardsAsync(PublicationType publicationType);

        /// <summary>
        /// A null year matches every year.
        /// </summary>
        Task<IEnumerable<IPublicationCard>> GetPublicationCardsAsync(int mepsLanguage, PublicationType publicationType, int? year);

        Task<IEnumerable<IPublicationCard>> GetPublicationCardsContainingBibleBookAsync(int bookNumber);
        Task<IEnumerable<IPublicationCard>> GetPublicationCardsContainingDocumentAsync(int mepsDocumentId);
        Task<IEnumerable<PublicationType>> GetPublicationTypesAsync(int mepsLanguage);
        Task<IEnumerable<ImageInfo>> GetImageInfosAsync(IPublicationKey publicationKey, ImageType imageType);

        /// <summary>
        /// The last day of the installed dated documents of the classes in the language; null when
        /// there are none.
        /// </summary>
        Task<DateTimeOffset?> GetLastAvailableDateForDatedText(int mepsLanguage, IEnumerable<DocumentClassification> classifications);

        /// <summary>
        /// Null when the publication is not installed.
        /// </summary>
        Task<IPublication> OpenPublicationAsync(IPublicationKey publicationKey);

        /// <summary>
        /// Null when the publication is not installed or is no Bible.
        /// </summary>
        Task<IBible> OpenBibleAsync(IPublicationKey publicationKey);

        Task<JwpubInstallationStatus> CheckJwpubInstallationStatusAsync(JwpubManifest manifest);

        /// <summary>
        /// Registers the publication extracted into the folder, in place of any registered version.
        /// </summary>
        Task<IPublicationCard> RegisterPublicationAsync(DirectoryInfo publicationFolder);

        /// <summary>
        /// Returns the card of the publication unregistered; null when it was not registered.
        /// </summary>
        Task<IPublicationCard> TryUnregisterPublicationAsync(IPublicationKey publicationKey);
    }
}
