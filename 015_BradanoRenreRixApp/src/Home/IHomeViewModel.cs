/*
 * The home tab's view model contract, with one object for each section. It also offers the
 * interactions the page must answer (file import, inform and prompt dialogs) and observables the
 * page subscribes to for playback, navigation, sharing and playlist requests. Each section exposes
 * its items as observable collections and its actions as ReactiveCommands. The whole is
 * IDisposable, so whoever creates it must dispose of it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reactive;
using ReactiveUI;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Media;
using Bradano.RenreRix.App.Player;
using Bradano.RenreRix.App.Playlists;
using Bradano.RenreRix.App.Publications;
using Bradano.RenreRix.App.Publications.Toc;

namespace Bradano.RenreRix.App.Home
{
    /// <summary>
    /// The home tab: its sections, and what the items in them ask the page to show.
    /// </summary>
    public interface IHomeViewModel : INotifyPropertyChanged, IDisposable
    {
        string Title { get; }
        /// <summary>
        /// Unlike the other members it has a setter, so the view can write the refresh state back.
        /// </summary>
        bool IsRefreshing { get; set; }
        /// <summary>
        /// A ReactiveUI interaction needs a handler registered by the page; when none is
        /// registered, handling it throws UnhandledInteractionException.
        /// </summary>
        Interaction<IImportDestinationProvider, MediaImportResult> ImportFile { get; }
        Interaction<InformDialogArgs, Unit> Inform { get; }
        Interaction<PromptDialogArgs, PromptOption> Prompt { get; }
        IDailyTextSectionViewModel DailyText { get; }
        IMeetingsSectionViewModel Meetings { get; }
        ITeachingToolboxSectionViewModel TeachingToolbox { get; }
        IWhatsNewSectionViewModel WhatsNew { get; }
        IFavoritesSectionViewModel Favorites { get; }
        IOnlineSectionViewModel Online { get; }
        /// <summary>
        /// These observables only announce requests; the page subscribes and does the showing,
        /// navigating or sharing.
        /// </summary>
        IObservable<IPlayerViewModel> PlayRequested { get; }
        IObservable<IPublicationTocViewModel> NavigateToPublication { get; }
        IObservable<IShareLinkViewModel> ShareLink { get; }
        IObservable<IShareFileViewModel> ShareFile { get; }
        IObservable<IPlaylistSelectorViewModel> SelectPlaylistRequested { get; }
        ReactiveCommand<Unit, Unit> RefreshCatalogs { get; }

        public interface IDailyTextSectionViewModel
        {
        }

        public interface IFavoritesSectionViewModel
        {
        }

        public interface IMeetingsSectionViewModel : INotifyPropertyChanged
        {
            string SectionTitle { get; }
            /// <summary>
            /// An ObservableCollection, so items added or removed reach the view through collection
            /// change events.
            /// </summary>
            ObservableCollection<IMeetingsItemViewModel> MeetingItems { get; }
            IContentLanguageViewModel Language { get; }
            /// <summary>
            /// Running it yields a week selector rather than changing the week; the choice is made
            /// by running an option's Select.
            /// </summary>
            ReactiveCommand<Unit, IMeetingWeekSelectorViewModel> SelectWeek { get; }
            string SelectLanguageLabel { get; }
            string SelectWeekLabel { get; }
            string EmptyStateLabel { get; }

            /// <summary>
            /// One meeting of the week: its publication, and the video of its part when there is one.
            /// </summary>
            public interface IMeetingsItemViewModel : INotifyPropertyChanged
            {
                string Title { get; }
                string Overview { get; }
                string Icon { get; }
                IPublicationItemViewModel Publication { get; }
                IMediaItemViewModel MediaItem { get; }
                ReactiveCommand<Unit, Unit> Select { get; }
            }

            public interface IMeetingWeekSelectorViewModel : INotifyPropertyChanged
            {
                string Title { get; }
                IMeetingWeekOptionViewModel SelectedWeek { get; }
                ObservableCollection<IMeetingWeekOptionViewModel> WeekOptions { get; }
            }

            public interface IMeetingWeekOptionViewModel
            {
                string Label { get; }
                ReactiveCommand<Unit, Unit> Select { get; }
            }
        }

        public interface ITeachingToolboxSectionViewModel : INotifyPropertyChanged
        {
            string SectionTitle { get; }
            string EmptyMediaStateLabel { get; }
            IContentLanguageViewModel Language { get; }
            ObservableCollection<IMediaCardViewModel> Media { get; }
            /// <summary>
            /// Each entry is itself a read-only list of cards, so publications come in groups.
            /// </summary>
            ObservableCollection<IReadOnlyList<IPublicationCardViewModel>> Publications { get; }
            ReactiveCommand<Unit, ILibraryItemCollectionViewModel> Navigate { get; }
        }

        public interface IWhatsNewSectionViewModel : INotifyPropertyChanged
        {
            string SectionTitle { get; }
            /// <summary>
            /// Loading and availability are separate flags, so the view can tell loading from an
            /// empty result with its message.
            /// </summary>
            bool PublicationsLoading { get; }
            bool MediaLoading { get; }
            bool NewPublicationsAvailable { get; }
            bool NewMediaAvailable { get; }
            string NoNewPublicationsMessage { get; }
            string NoNewMediaMessage { get; }
            IContentLanguageViewModel Language { get; }
            ObservableCollection<IPublicationCardViewModel> Publications { get; }
            ObservableCollection<IMediaCardViewModel> Media { get; }
            ReactiveCommand<Unit, ILibraryItemCollectionViewModel> Navigate { get; }
        }

        /// <summary>
        /// Unlike the other sections this one is not INotifyPropertyChanged, so only LinkItems
        /// announces changes.
        /// </summary>
        public interface IOnlineSectionViewModel
        {
            string SectionTitle { get; }
            ObservableCollection<IOnlineLinkItemViewModel> LinkItems { get; }
            /// <summary>
            /// Emits the Uri that the page should open; link items carry their own NavigationUri
            /// and Select.
            /// </summary>
            IObservable<Uri> WebLinkNavigationRequested { get; }

            public interface IOnlineLinkItemViewModel
            {
                string Label { get; }
                string Image { get; }
                Uri NavigationUri { get; }
                ReactiveCommand<Unit, Unit> Select { get; }
            }
        }
    }
}
