/*
 * A publication's table of contents: sections, a hero image and title, the publication language,
 * and a pending-update flag. ShareLink is a command, while ShareLinkRequested emits the
 * IShareLinkViewModel for sharing. RefreshHeroImage takes a width and a height as doubles.
 */
using System;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Library;
using ReactiveUI;
using System.Reactive;

namespace Bradano.RenreRix.App.Publications.Toc
{
    public interface IPublicationTocViewModel
        : ICollectionViewModel<IPubSectionViewModel>
        , IDialogInteractionViewModel
    {
        public string Title { get; }
        public bool HasMultipleSections { get; }
        public bool HasHeroImage { get; }
        public bool HasPendingUpdate { get; }
        public string HeroImage { get; }
        public string HeroTitle { get; }
        IPublicationLanguageViewModel PublicationLanguage { get; }

        /// <summary>
        /// Offers the download choices; the menu returned carries the one the user picks.
        /// </summary>
        ReactiveCommand<Unit, ISimpleOptionMenuViewModel> ShowDownloadAll { get; }
        ReactiveCommand<Unit, Unit> ShareLink { get; }
        IObservable<IShareLinkViewModel> ShareLinkRequested { get; }

        void RefreshHeroImage(double width, double height);
    }
}
