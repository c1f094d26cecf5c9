/*
 * Lists the values allowed for the optional Source of each FinderLinkData.
 */
namespace Bradano.Meps.FinderUriGenerator.Data
{
    public enum FinderLinkSource
    {
        RENVINIA,
        JWORG_NonSpecific,
        JWORG_WOL_Related
    }
}
