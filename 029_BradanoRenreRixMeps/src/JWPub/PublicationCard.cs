using System;
using System.Collections.Generic;
using Bradano.Meps.Jwpub.Manifest;
using Bradano.RenreRix.Meps.Unit;

namespace Bradano.RenreRix.Meps.JWPub
{
    public enum PublicationCategory
    {
        Other,
        Bible
    }

    /// <summary>
    /// What the publication collection knows of an installed publication.
    /// </summary>
    public interface IPublicationCard
    {
        IPublicationKey PublicationKey { get; }
        string Title { get; }
        string ShortTitle { get; }
        string DisplayTitle { get; }
        string UndatedReferenceTitle { get; }

        /// <summary>
        /// The publication's symbol in English, the same in every language.
        /// </summary>
        string UniqueEnglishSymbol { get; }
        PublicationType PublicationType { get; }
        PublicationCategory PrimaryCategory { get; }
        int Year { get; }
        IEnumerable<string> Attributes { get; }

        /// <summary>
        /// Null for publications that are no dated issue.
        /// </summary>
        IssueProperties IssueProperties { get; }

        /// <summary>
        /// The name of the publication file, e.g. "nwt_E.jwpub".
        /// </summary>
        string JwpubName { get; }

        /// <summary>
        /// Bytes taken by the installed publication.
        /// </summary>
        long ExpandedSize { get; }

        /// <summary>
        /// The timestamp of the installed version.
        /// </summary>
        DateTimeOffset LastModified { get; }
    }

    internal sealed class PublicationCard : IPublicationCard
    {
        internal int Id { get; set; }
        public IPublicationKey PublicationKey { get; set; }
        public string Title { get; set; }
        public string ShortTitle { get; set; }
        public string DisplayTitle { get; set; }
        public string UndatedReferenceTitle { get; set; }
        public string UniqueEnglishSymbol { get; set; }
        public PublicationType PublicationType { get; set; }
        public PublicationCategory PrimaryCategory { get; set; }
        public int Year { get; set; }
        public IEnumerable<string> Attributes { get; set; }
        public IssueProperties IssueProperties { get; set; }
        public string JwpubName { get; set; }
        public long ExpandedSize { get; set; }
        public DateTimeOffset LastModified { get; set; }

        /// <summary>
        /// The publication's database, relative to the folder above the collection's folder.
        /// </summary>
        internal string DatabasePath { get; set; }
    }

    /// <summary>
    /// How a publication file stands against the installed versions of the same publication.
    /// </summary>
    public enum JwpubInstallationStatus
    {
        /// <summary>
        /// No version of the publication is registered: the file installs as new.
        /// </summary>
        Install,
        /// <summary>
        /// An older version is registered.
        /// </summary>
        PreviousVersionRegistered,
        /// <summary>
        /// An older version is registered and its folder is on disk.
        /// </summary>
        PreviousVersionRegisteredAndFolderExists,
        /// <summary>
        /// This version is registered.
        /// </summary>
        AlreadyInstalled,
        /// <summary>
        /// A newer version is registered.
        /// </summary>
        NotNewerThanPreviouslyInstalled,
        /// <summary>
        /// The file needs a newer app.
        /// </summary>
        IncompatiblePlatformVersion,
        /// <summary>
        /// The file's database schema is older than the app reads.
        /// </summary>
        SchemaVersionNotSupported,
        /// <summary>
        /// Installed over an older version (the result of an install, where the check said
        /// PreviousVersionRegistered or PreviousVersionRegisteredAndFolderExists).
        /// </summary>
        Upgrade
    }

    public sealed class JwpubInstallationResult
    {
        public JwpubInstallationResult(JwpubInstallationStatus installationStatus, IPublicationCard publicationCard)
        {
            InstallationStatus = installationStatus;
            PublicationCard = publicationCard;
        }

        public JwpubInstallationStatus InstallationStatus { get; }

        /// <summary>
        /// Null when nothing was installed.
        /// </summary>
        public IPublicationCard PublicationCard { get; }
    }

    /// <summary>
    /// An image file of an installed publication.
    /// </summary>
    public sealed class ImageInfo
    {
        internal ImageInfo(int width, int height, Uri uri)
        {
            Width = width;
            Height = height;
            Uri = uri;
        }

        public int Width { get; }
        public int Height { get; }
        public Uri Uri { get; }
    }
}
