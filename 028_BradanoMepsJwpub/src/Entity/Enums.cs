namespace Bradano.Meps.Jwpub.Entity
{
    public enum MajorMediaType
    {
        Audio = 1,
        Video,
        Image
    }

    public enum MultimediaCategory
    {
        Illustration = 1,
        Video,
        /// <summary>
        /// A video that stands for a whole section of the publication.
        /// </summary>
        VideoOncePerSection
    }

    /// <summary>
    /// Document classes; the dated-text classes of a meeting are the classes of its publication's
    /// dated documents.
    /// </summary>
    public enum DocumentClassification : uint
    {
        Article = 1,
        Songbook,
        MeetingWorkbook,
        BradanoStudyEdition,
        BradanoStudyArticle,
        LifeAndMinistry = MeetingWorkbook,
        Bradano = BradanoStudyEdition
    }

    public enum PublicationViewSchemaType
    {
        PublicationView = 1,
        Section
    }

    public enum PublicationViewSchemaDataType
    {
        Documents = 1,
        NumberedOrTitledSongs
    }
}
