/*
 * Exposes a brokered file's current state payload to the file-list view models.
 */
namespace Bradano.Meps.XPlat.Core.FileBrokerage.Internal
{
    internal interface IBrokeredFileViewModel 
    {
        BrokeredFileStatePayload CurrentState { get; }
    }
}
