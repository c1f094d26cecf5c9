/*
 * Lists the kinds of finder link; Range shares BibleChapter's underlying value 3, so the two
 * compare equal.
 */
namespace Bradano.Meps.FinderUriGenerator.Data
{
    public enum FinderLinkType
    {
        Publication,
        Document,
        BibleBook,
        BibleChapter,
        Media,
        DailyText,
        MeetingPage,
        Bible,
        Range = BibleChapter
    }
}
