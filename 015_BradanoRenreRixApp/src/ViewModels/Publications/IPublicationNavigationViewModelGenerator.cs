/*
 * Creates the view models behind publication browsing: download prompts, launch items, listings by
 * type (cataloged or not), downloaded and pending-update lists, convention release screens,
 * periodical year screens, and table-of-contents pages and sections. Only CreateToc is
 * asynchronous; every other method returns its view model directly. Content language is passed as
 * an int everywhere except CreateReleases, which takes a Language entity.
 */
using Bradano.RenreRix.App.Publications;
using Bradano.RenreRix.App.Publications.Toc;
using Bradano.RenreRix.App.ViewModels.Publications.Releases;
using Bradano.RenreRix.App.ViewModels.Library;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Unit;
using Bradano.Meps.RenreRix.Catalog;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.MepsUnit;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.Meps.XPlat.IO;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace Bradano.RenreRix.App.ViewModels.Publications
{
    public interface IPublicationNavigationViewModelGenerator
    {
        IDownloadPublicationPromptViewModel CreateDownloadPrompt(ICatalogPublication catalogPublication);

        ILaunchItemViewModel CreateLaunchItem(string title, string icon);
        /// <summary>
        /// The publication year is optional and defaults to null when no year is given.
        /// </summary>
        IPublicationsByTypeViewModel CreateByType(IPublicationTypeSet publicationTypeSet, 
                                                  int contentLanguage,
                                                  int? publicationYear = null);

        /// <summary>
        /// Takes a single PublicationType rather than an IPublicationTypeSet, and has no year
        /// parameter.
        /// </summary>
        IPublicationsByTypeViewModel CreateUncatalogedByType(PublicationType publicationType, 
                                                             int contentLanguage);

        IPublicationsDownloadedViewModel CreateDownloaded();
        IPublicationsPendingUpdatesViewModel CreatePendingUpdates();

        IConventionReleasesLaunchViewModel CreateConventionReleases(IEnumerable<int> conventionDaysWithReleases, 
                                                                    int contentLanguage);
        IConventionDayReleasesViewModel CreateReleases(int conventionDay, Bradano.Meps.MepsUnit.Entity.Language contentLanguage);

        /// <summary>
        /// Besides the type set and language, takes an icon string and the sequence of issue years
        /// to list.
        /// </summary>
        IPeriodicalYearsLaunchViewModel CreatePeriodicalYears(IPublicationTypeSet publicationTypeSet,
                                                              string icon,
                                                              IEnumerable<int> issueYears,
                                                              int contentLanguage);

        Task<IPublicationTocViewModel> CreateToc(IPublicationCard pubCard);

        /// <summary>
        /// Builds one section from a root PublicationViewItem, a map from each Document to its
        /// Multimedia, and an IRemoteMediaOperations instance.
        /// </summary>
        IPubSectionViewModel CreateTocSection(IPublication publication, 
                                              PublicationViewItem rootViewItem,
                                              IReadOnlyDictionary<Document, Multimedia> multimediaDocuments,
                                              IRemoteMediaOperations remoteOperations);
    }
}
