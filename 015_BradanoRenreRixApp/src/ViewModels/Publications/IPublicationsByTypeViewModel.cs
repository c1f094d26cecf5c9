/*
 * Lists publication cards in groups for one publication type, with a title, an empty-state label
 * and the content language in use.
 */
using System.Reactive.Linq;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Publications;
using Bradano.RenreRix.App.ViewModels.Library;
using Bradano.Meps.RenreRix.Catalog;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.Meps.XPlat.IO;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Unit;

namespace Bradano.RenreRix.App.ViewModels.Publications
{
    public interface IPublicationsByTypeViewModel : ICollectionViewModel<ListGroup<IPublicationCardViewModel>>
    {
        string Title { get; }
        string EmptyStateLabel { get; }
        IContentLanguageViewModel ContentLanguage { get; }
    }
}
