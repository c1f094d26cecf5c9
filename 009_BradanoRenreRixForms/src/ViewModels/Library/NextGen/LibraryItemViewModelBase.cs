/*
 * Drives a library item's on-screen state from a logical state machine and from the installation
 * service's status stream. The constructor wires every machine transition to recompute
 * CurrentVisualState through a fixed mapping from logical to visual states. Derived classes call
 * SubscribeToInstallationStatusUpdates with a filter for their item. The filtered updates then
 * fire state triggers, create or refresh the held LibraryItem, feed DownloadProgress and raise
 * failure dialogs through the Inform interaction. All of these subscriptions are added to
 * Disposables and end when the object is disposed.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Splat;
using Bradano.Meps.XPlat.Core.Gatekeeper;
using Bradano.RenreRix.Core;
using Bradano.RenreRix.Core.IO;
using Bradano.RenreRix.Forms.Interactions;
using Bradano.RenreRix.Services.Library;

namespace Bradano.RenreRix.Forms.ViewModels.Library.NextGen
{
    /// <summary>
    /// ViewModel for an item in the library.  Handles state transitions and UI menus
    /// to perform all user interactions available to a library item in its various states.
    /// </summary>
    public abstract class LibraryItemViewModelBase : ReactiveObject, ILibraryItemViewModel, IGatekeeperClient,
                                                     IDialogInteractionViewModel, IDisposable
    {
        #region Constructor

        protected LibraryItemViewModelBase(LibraryItemLogicalState initialState)
        {
            Disposables = new CompositeDisposable();
            Inform = new Interaction<InformDialog, Unit>();
            Prompt = new Interaction<PromptDialog, PromptOption>();
            PromptMenuSelection = new Interaction<IEnumerable<LibraryItemMenuOutput>, LibraryItemMenuOutput>();

            // The machine starts in the given state. OnTransitioned reports only later
            // transitions, so the visual state for the starting state is set directly at the end
            // of the constructor.
            StateMachine = new LibraryItemViewModelStateMachine(initialState);

            StateMachine.OnTransitioned(
                transition => CurrentVisualState =
                                  LibraryItemViewModelBase.GetVisualStateFor(transition.Destination)
            );

            CurrentVisualState = GetVisualStateFor(StateMachine.State);
        }

        #endregion Constructor

        #region Fields

        [Reactive]
        public LibraryItemVisualState CurrentVisualState { get; private set; }

        /// <summary>
        /// Backed by the observable built in SubscribeToInstallationStatusUpdates; it stays at its
        /// default until that method has been called.
        /// </summary>
        [ObservableAsProperty]
        public double DownloadProgress { get; }

        #endregion Fields

        #region Properties

        public abstract string Title { get; }
        public abstract IEnumerable<LibraryItemMenuOutput> MoreMenuOptions { get; }
        public abstract ReactiveCommand<Unit, Unit> ShowMoreMenu { get; }
        public abstract ReactiveCommand<Unit, Unit> Select { get; }
        public Interaction<InformDialog, Unit> Inform { get; }
        public Interaction<PromptDialog, PromptOption> Prompt { get; }
        public Interaction<IEnumerable<LibraryItemMenuOutput>, LibraryItemMenuOutput> PromptMenuSelection { get; }
        /// <summary>
        /// Holds every subscription made by this base class; because it is public, derived classes
        /// can add theirs to it too.
        /// </summary>
        public CompositeDisposable Disposables { get; }

        protected LibraryItemViewModelStateMachine StateMachine { get; }

        protected ILibraryItem LibraryItem { get; set; }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Implemented explicitly, so it is reached only through an IDisposable reference; it ends
        /// every subscription in Disposables.
        /// </summary>
        void IDisposable.Dispose()
        {
            this.Disposables.Dispose();
        }

        /// <summary>
        /// ScanningDisk is shown as Remote, and both download states share one visual. Any logical
        /// state not listed throws ArgumentOutOfRangeException.
        /// </summary>
        private static LibraryItemVisualState GetVisualStateFor(LibraryItemLogicalState logicalState)
        {
            switch (logicalState)
            {
                case LibraryItemLogicalState.Downloading:
                case LibraryItemLogicalState.DownloadingUpdate:
                    return LibraryItemVisualState.Downloading;

                case LibraryItemLogicalState.PickingFile:
                case LibraryItemLogicalState.Pinging:
                case LibraryItemLogicalState.PingingUpdate:
                case LibraryItemLogicalState.Installing:
                case LibraryItemLogicalState.InstallingUpdate:
                case LibraryItemLogicalState.Uninstalling:
                case LibraryItemLogicalState.UninstallingUpdatable:
                    return LibraryItemVisualState.Processing;

                case LibraryItemLogicalState.Remote:
                case LibraryItemLogicalState.ScanningDisk:
                    return LibraryItemVisualState.Remote;

                case LibraryItemLogicalState.Local:
                    return LibraryItemVisualState.Local;

                case LibraryItemLogicalState.LocalUpdatable:
                    return LibraryItemVisualState.LocalUpdatable;

                default:
                    throw new ArgumentOutOfRangeException(nameof(logicalState));
            }
        }
        protected void SubscribeToInstallationStatusUpdates(ILibraryInstallationService libraryInstallationService,
                                                            Func<InstallationStatusUpdate, bool> predicate
        )
        {
            // Every subscription below reads this same filtered stream, so the predicate decides
            // which updates can touch this item at all.
            IObservable<InstallationStatusUpdate> observable =
                libraryInstallationService.InstallationStatusUpdates.Where(predicate);

            // Triggers that the machine cannot fire from its current state are dropped rather than
            // fired.
            observable
               .Select(update => LibraryItemViewModelEx.GetLibraryItemStateTrigger(update.Status))
               .Where(trigger => StateMachine.CanFire(trigger))
               .Subscribe(trigger => StateMachine.Fire(trigger))
               .DisposeWith(Disposables);

            // A cataloged item is updated in place when it becomes available or its install is
            // canceled; when no item is set, nothing happens.
            observable
               .Where(
                    update => (update.Status == InstallationStatus.Available || update.Status == InstallationStatus.Canceled)
                       && LibraryItem != null
                       && LibraryItem.IsCataloged
                )
               .Do(update => LibraryItem.Update(update))
               .Subscribe()
               .DisposeWith(Disposables);

            // A canceled install of an item that is not cataloged leaves nothing to show, so the
            // item is cleared. Nothing is done when no item is set.
            observable
               .Where(update => update.Status == InstallationStatus.Canceled && LibraryItem != null && !LibraryItem.IsCataloged)
               .Do(_ => LibraryItem = null)
               .Subscribe()
               .DisposeWith(Disposables);

            // An available update that carries a publication card always replaces the held item,
            // while a media card creates one only when no item is held.
            observable
               .Where(
                    update => update.Status == InstallationStatus.Available && update.PublicationCard != null
                )
               .Do(update => LibraryItem = new LibraryPublicationItem(update.PublicationCard))
               .Subscribe()
               .DisposeWith(Disposables);

            observable
               .Where(
                    update => update.Status == InstallationStatus.Available && update.MediaCard != null
                       && LibraryItem == null
                )
               .Do(update => LibraryItem = new LibraryMediaItem(update.MediaCard))
               .Subscribe()
               .DisposeWith(Disposables);

            // Any non-downloading update maps to 0, which always passes and resets progress; while
            // downloading, a value is kept only if it exceeds the current one. For example, 40
            // followed by 35 leaves 40, and a later non-downloading update resets it to 0.
            observable
               .Select(
                    update => update.Status == InstallationStatus.Downloading ? update.ProgressPercentage : 0
                )
               .Where(progress => progress == 0 || progress > this.DownloadProgress)
               .ToPropertyEx(this, vm => vm.DownloadProgress)
               .DisposeWith(Disposables);

            // The dialog choice compares exact exception types, so only
            // InsufficientDiskSpaceException itself gets the space-specific dialog. Concat shows
            // the dialogs one after another, each waiting until the previous Inform handler
            // completes.
            observable
               .Where(update => update.Exception != null)
               .Select(
                    update => update.Exception.GetType() == typeof(InsufficientDiskSpaceException)
                                  ? InformDialog.InstallationFailedInsufficientSpace
                                  : InformDialog.InstallationFailed
                )
               .Select(dialog => Inform.Handle(dialog))
               .Concat()
               .Subscribe()
               .DisposeWith(Disposables);
        }

        #endregion Methods
    }
}
