using System.Collections.Generic;
using Bradano.RenreRix.Forms.ImageLoading;
using Bradano.RenreRix.Forms.Interactions;
using Bradano.RenreRix.Forms.ViewModels.Library.NextGen;
using Bradano.Meps.XPlat.Core.Gatekeeper;
using Bradano.Meps.RenreRix.Userdata;
using Bradano.RenreRix.Forms.ViewModels.Library;
using Bradano.RenreRix.Meps.JWPub;
using ReactiveUI;
using System.Reactive;

namespace Bradano.RenreRix.Forms.ViewModels.Publications
{
    /// <summary>
    /// Contents screen of one publication, split into sections.
    /// </summary>
    public interface IPublicationTocViewModel
        : ICollectionViewModel<IPubSectionViewModel>
        , IImageLoadable
        , IDialogInteractionViewModel
        , IGatekeeperClient
        , INavigateTo<IPublicationTocViewModel>
    {
        IPublicationKey PublicationKey { get; }
        public string Title { get; }
        /// <summary>
        /// With a single section the section selector need not be shown.
        /// </summary>
        public bool HasMultipleSections { get; }
        public bool HasHeroImage { get; }
        public bool HasPendingUpdate { get; }
        public string HeroTitle { get; }
        /// <summary>
        /// Height of the hero image for the width last given to RefreshHeroImage.
        /// </summary>
        public double HeroImageHeight { get; }

        /// <summary>
        /// Offers the download choices and returns the one the user picked.
        /// </summary>
        Interaction<IEnumerable<LibraryItemMenuOutput>, LibraryItemMenuOutput> DownloadAll { get; }
        /// <summary>
        /// Shows the language choices and returns the pick.
        /// </summary>
        Interaction<PublicationLanguageSelectorViewModel, LibraryItemMenuOutput> LanguageSelector { get; }
        ReactiveCommand<Unit, Unit> ShowDownloadAll { get; }
        ReactiveCommand<Unit, Unit> ShowLanguageSelector { get; }

        /// <summary>
        /// Recomputes the hero image for a new layout size.
        /// </summary>
        void RefreshHeroImage(double width, double height);
    }
}
