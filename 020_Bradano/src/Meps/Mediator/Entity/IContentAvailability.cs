/*
 * An availability result for one symbol, pairing a status with its locator and an optional
 * exception.
 */
namespace Bradano.Meps.Mediator.Entity
{
    public interface IContentAvailability
    {
        ContentAvailabilityStatus ContentStatus { get; }

        System.Exception? Exception { get; }
        
        ILanguageDataLocator Locator { get; }
        
        string Symbol { get; }
    }
}
