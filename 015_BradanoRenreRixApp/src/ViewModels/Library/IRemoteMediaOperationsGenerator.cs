/*
 * Creates IRemoteMediaOperations for three sources: Mediator media keyed by a publication,
 * PubMedia keyed by a publication with default dialog interactions, and individual multimedia of
 * one publication.
 */
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.Meps.JWPub;

namespace Bradano.RenreRix.App.ViewModels.Library
{
    public interface IRemoteMediaOperationsGenerator
    {
        IRemoteMediaOperations CreateMediatorOperations(IPublicationKey publicationKey);
        IRemoteMediaOperations CreatePubMediaOperations(IPublicationKey publicationKey,
            IDialogInteractionViewModel defaultInteractions);
        IRemoteMediaOperations CreateIndividualMultimediaOperations(IPublication publication);
    }
}
