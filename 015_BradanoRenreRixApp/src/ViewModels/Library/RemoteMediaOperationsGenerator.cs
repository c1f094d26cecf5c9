/*
 * Builds the three kinds of remote media operations. Each dependency is resolved from the global
 * service locator at call time, so every call returns a new instance and nothing is cached here.
 */
using CommonServiceLocator;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Services.Gatekeeper;
using Bradano.RenreRix.App.Services.PubMedia;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Services.Mediator;

namespace Bradano.RenreRix.App.ViewModels.Library
{
    public sealed class RemoteMediaOperationsGenerator
    :   IRemoteMediaOperationsGenerator
    {
        /// <summary>
        /// Mediator operations receive the mediator service and library queries but no dialog
        /// interactions.
        /// </summary>
        public IRemoteMediaOperations CreateMediatorOperations(IPublicationKey publicationKey)
            => new MediatorRemoteOperations(
                publicationKey,
                ServiceLocator.Current.GetInstance<IRenviniaMediator>(),
                ServiceLocator.Current.GetInstance<IPubMediaLibraryQueries>());

        /// <summary>
        /// The given interactions become the default dialogs for queries made without explicit
        /// interactions.
        /// </summary>
        public IRemoteMediaOperations CreatePubMediaOperations(
            IPublicationKey publicationKey,
            IDialogInteractionViewModel interactions)
            => new PublicationRemoteOperations(
                publicationKey,
                interactions,
                ServiceLocator.Current.GetInstance<IConditionalExecutorProvider>(),
                ServiceLocator.Current.GetInstance<IPubMediaLibraryQueries>(),
                ServiceLocator.Current.GetInstance<IMediaCollection>());

        public IRemoteMediaOperations CreateIndividualMultimediaOperations(IPublication publication)
            => new IndividualMultimediaOperations(
                publication,
                ServiceLocator.Current.GetInstance<IPubMediaLibraryQueries>(),
                ServiceLocator.Current.GetInstance<IConditionalExecutorProvider>());
    }
}
