/*
 * A launch item for the publications page that loads an image and carries its PublicationsPage, a
 * publication type, one date indicator and the list of date indicators available for it.
 */
using System.Collections.Generic;
using Bradano.RenreRix.Forms.ImageLoading;
using Bradano.RenreRix.Forms.ViewModels.Library;
using Bradano.RenreRix.Forms.ViewModels.Library.NextGen;
using Bradano.RenreRix.Meps.Unit;
using Bradano.Meps.RenreRix.Userdata;

namespace Bradano.RenreRix.Forms.ViewModels.Publications
{
    public interface IPublicationsLaunchItemViewModel : ILaunchItemViewModel, IImageLoadable
    {
        PublicationsPage PageType { get; }
        PublicationType PublicationType { get; }
        int PublicationDateIndicator { get; }
        IReadOnlyList<int> AvailablePublicationDateIndicators { get; }
    }
}
