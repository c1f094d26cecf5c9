/*
 * Four statuses reported through IContentAvailability.ContentStatus for each symbol.
 */
namespace Bradano.Meps.Mediator.Entity
{
    public enum ContentAvailabilityStatus
    {
        New,
        Update,
        NotFound,
        AlreadyUpToDate
    }
}
