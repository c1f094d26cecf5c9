/*
 * Presents periodical years as groups of launch items, with a title and the content language.
 * NavigateToByType is an observable rather than a command, so a view receives each
 * IPublicationsByTypeViewModel it emits by subscribing to it.
 */
using System;
using System.Reactive.Linq;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Publications;
using Bradano.RenreRix.App.ViewModels.Library;
using Bradano.Meps.RenreRix.Catalog;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.Meps.XPlat.IO;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Unit;

namespace Bradano.RenreRix.App.ViewModels.Publications
{
    public interface IPeriodicalYearsLaunchViewModel : ICollectionViewModel<ListGroup<ILaunchItemViewModel>>
    {
        string Title { get; }
        IContentLanguageViewModel ContentLanguage { get; }
        IObservable<IPublicationsByTypeViewModel> NavigateToByType { get; }
    }
}
