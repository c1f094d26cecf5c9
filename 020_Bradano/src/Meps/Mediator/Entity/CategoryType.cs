/*
 * Five category kinds; GetRootCategory takes one with a language symbol.
 */
namespace Bradano.Meps.Mediator.Entity
{
    public enum CategoryType
    {
        VideoOnDemand,
        Audio,
        TeachingToolbox,
        Latest,
        ConventionReleases
    }
}
