/*
 * Builds the home screen's view model: it creates the section view models, then merges every
 * non-null media and publication item those sections expose into two streams. The play,
 * navigation, share and playlist outputs are flattened from those streams. Each item's prompt,
 * inform and import interactions get a handler that forwards them to this view model's own Prompt,
 * Inform and ImportFile interactions, with the item's title attached to the dialogs. A refresh
 * command runs the catalog refresh behind a download-settings guard.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using DynamicData.Binding;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Bradano.RenreRix.App.Home;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Media;
using Bradano.RenreRix.App.Playlists;
using Bradano.RenreRix.App.Player;
using Bradano.RenreRix.App.Publications;
using Bradano.RenreRix.App.Publications.Toc;
using Bradano.RenreRix.App.Reactive;
using Bradano.RenreRix.App.ViewModels.Interaction;
using Bradano.RenreRix.App.ViewModels.Settings;
using Bradano.RenreRix.Meps.Unit;
using Unit = System.Reactive.Unit;
using Bradano.RenreRix.App.Services.Gatekeeper;
using System.Reactive.Threading.Tasks;
using Bradano.RenreRix.Services.Mediator;
using Bradano.RenreRix.App.Strings;
using Bradano.Meps.RenreRix.Catalog;
using Bradano.Meps.MepsUnit.Entity;

namespace Bradano.RenreRix.App.ViewModels.Home
{
	internal sealed partial class HomeViewModel : ReactiveObject, IHomeViewModel
	{
		/// <summary>
		/// Holds the import, prompt and inform subscriptions made in the constructor, so that
		/// Dispose ends all three.
		/// </summary>
		private readonly CompositeDisposable _disposables = new CompositeDisposable();
		/// <summary>
		/// Fody weaves change notification into this property so bindings see updates;
		/// StopRefreshing sets it back to false.
		/// </summary>
		[Reactive]
		public bool IsRefreshing { get; set; } = false;

		public string Title { get; } = AppResources.navigation_home;

		public Interaction<IImportDestinationProvider, MediaImportResult> ImportFile { get; }
			= new Interaction<IImportDestinationProvider, MediaImportResult>();
			
		public Interaction<InformDialogArgs, Unit> Inform { get; }
			= new Interaction<InformDialogArgs, Unit>();

		public Interaction<PromptDialogArgs, PromptOption> Prompt { get; } 
			= new Interaction<PromptDialogArgs, PromptOption>();

		public HomeViewModel
		(
			IHomeNavigationViewModelGenerator sectionGenerator,
			IConditionalExecutorProvider guards,
			IRenviniaMediator mediator,
			ICatalogClient catalogClient,
			IMepsUnit mepsUnit
		)
		{
			// The sections must exist before the streams below are built, because those streams
			// read Meetings, TeachingToolbox and WhatsNew; WhatsNew is given the current UTC time.
			Meetings = sectionGenerator.CreateMeetingsSection();
			WhatsNew = sectionGenerator.CreateWhatsNewSection(DateTime.UtcNow);
			TeachingToolbox = sectionGenerator.CreateTeachingToolboxSection();
			Online = sectionGenerator.CreateOnlineSection();

			// A local wrapper whose dialogs go through PromptAsync and InformAsync, so guard
			// dialogs carry the home Title.
			var interactionWrapper = new DialogInteractionViewModel();
			interactionWrapper.Inform.RegisterHandler(InformAsync);
			interactionWrapper.Prompt.RegisterHandler(PromptAsync);

			// Each execution creates a fresh guard around the wrapper; the task from
			// GetResultOrDefaultAsync becomes an observable whose result is dropped, so the
			// command emits Unit when it completes.
			RefreshCatalogs = ReactiveCommand.CreateFromObservable(() => 
				guards.CreateDownloadSettingsOptionGuard(interactionWrapper)
				.Guard
				.GetResultOrDefaultAsync(() => RefreshCatalogsAsync(catalogClient, mediator, GetAutoDownloadPubsOption, StopRefreshing))
				.ToObservable()
				.Select(_ => Unit.Default)
			);

			// Ignores its argument and uses the language selected in WhatsNew, falling back to id
			// 420 when nothing is selected.
			Language GetAutoDownloadPubsOption(bool _)
			{
				return mepsUnit.GetLanguage(
					WhatsNew.Language.SelectedLanguage?.LanguageId ?? 420);
			}

			// Passed to the refresh as a callback; it clears IsRefreshing whatever value it
			// receives.
			void StopRefreshing(bool _)
			{
				IsRefreshing = false;
			}
			
			// For meetings, every change to the current MeetingItems collection re-reads the whole
			// list and watches each meeting's MediaItem; both Switch calls drop the previous list,
			// so only the latest collection feeds the stream. The other two sections emit their
			// cards' media items each time Media changes. Every subscriber to this cold stream
			// runs its own copy of the pipeline.
			var mediaItems = Observable
			.Merge
			(
				Meetings
				.WhenAnyValue(vm => vm.MeetingItems)
				.Select(meetings => meetings.ToObservableChangeSet())
				.Switch()
				.Select(_ => Meetings.MeetingItems
					.ToObservable()
					.SelectMany(meeting => 
						meeting.WhenAnyValue(vm => vm.MediaItem)
					)
				)
				.Switch(),
				TeachingToolbox
				.WhenAnyValue(vm => vm.Media)
				.SelectMany(cards => cards.Select(card => card.MediaItem).ToObservable()),
				WhatsNew
				.WhenAnyValue(vm => vm.Media)
				.SelectMany(cards => cards.Select(card => card.MediaItem).ToObservable())
			)
			.OfNonnullType<IMediaItemViewModel>();

			// Unlike the media stream, meetings are re-read only when the MeetingItems property
			// itself is replaced, not when its contents change. TeachingToolbox publications come
			// in groups, so they are flattened first.
			var publicationItems = Observable
			.Merge
			(
				Meetings
				.WhenAnyValue(vm => vm.MeetingItems)
				.Select(meetings => meetings.ToObservable())
				.Switch()
				.SelectMany(meeting => meeting.WhenAnyValue(vm => vm.Publication)),
				TeachingToolbox
				.WhenAnyValue(vm => vm.Publications)
				.Select(pubs => pubs.ToObservable())
				.Switch()
				.SelectMany((group) => group)
				.Select((item) => item.Publication),
				WhatsNew
				.WhenAnyValue(vm => vm.Publications)
				.Select(pubs => pubs.ToObservable())
				.Switch()
				.Select((item) => item.Publication)
			)
			.OfNonnullType<IPublicationItemViewModel>();

			// SelectMany keeps listening to items from earlier emissions as well as new ones.
			PlayRequested = mediaItems
			.SelectMany(media => media.PlayRequested);

			NavigateToPublication = publicationItems
			.SelectMany(pub => pub.NavigateToPublication);

			ShareLink = Observable
			.Merge
			(
				mediaItems.SelectMany(media => media.ShareLink),
				publicationItems.SelectMany(pub => pub.ShareLink)
			);

			ShareFile = mediaItems.SelectMany(media => media.ShareFile);

			SelectPlaylistRequested = mediaItems
			.SelectMany(media => media.SelectPlaylistRequested);

			// Each media item's import interaction forwards its input unchanged to ImportFile.
			mediaItems
			.Select(media => media.MediaImport.ImportFile)
			.Subscribe(CreateImportAction)
			.DisposeWith(_disposables);

			// The casts throw InvalidCastException if an item does not implement
			// IDialogInteractionViewModel.
			Observable
			.Merge
			(
				mediaItems
				.Select(media => (((IDialogInteractionViewModel)media).Prompt, media.Title)),
				publicationItems
				.Select(pub => (((IDialogInteractionViewModel)pub).Prompt, pub.Title))
			)
			.Subscribe(CreatePromptAction)
			.DisposeWith(_disposables);

			// Media items contribute two inform sources, their own and their import's.
			Observable
			.Merge
			(
				mediaItems
				.Select(media => (((IDialogInteractionViewModel)media).Inform, media.Title)),
				mediaItems
				.Select(media => (media.MediaImport.Inform, media.Title)),
				publicationItems
				.Select(pub => (((IDialogInteractionViewModel)pub).Inform, pub.Title))
			)
			.Subscribe(CreateInformAction)
			.DisposeWith(_disposables);
		}

		/// <summary>
		/// Used only by the refresh guard's wrapper, so its prompts carry the home Title.
		/// </summary>
		async Task PromptAsync(IInteractionContext<PromptDialog, PromptOption> context)
		{
			context.SetOutput(await Prompt.Handle(new PromptDialogArgs(context.Input, Title)));
		}

		async Task InformAsync(IInteractionContext<InformDialog, Unit> context)
		{
			context.SetOutput(await Inform.Handle(new InformDialogArgs(context.Input, Title)));
		}

		/// <summary>
		/// No title is added here; the destination provider passes through as it is.
		/// </summary>
		async Task ImportMediaAsync(IInteractionContext<IImportDestinationProvider, MediaImportResult> context)
		{
			context.SetOutput(await ImportFile.Handle(context.Input));
		}

		void CreateImportAction(Interaction<IImportDestinationProvider, MediaImportResult> import)
		{
			import.RegisterHandler(ImportMediaAsync);
		}

		/// <summary>
		/// Captures the item's title so the forwarded prompt names the item that raised it.
		/// </summary>
		void CreatePromptAction(
			(Interaction<PromptDialog, PromptOption> prompt, string title) args
		)
		{
			args.prompt.RegisterHandler(async (context) =>
			{
				context.SetOutput(await Prompt.Handle(new PromptDialogArgs(context.Input, args.title)));
			});
		}

		void CreateInformAction(
			(Interaction<InformDialog, Unit> inform, string title) args
		)
		{
			args.inform.RegisterHandler(async (context) =>
			{
				context.SetOutput(await Inform.Handle(new InformDialogArgs(context.Input, args.title)));
			});
		}

		public IHomeViewModel.IDailyTextSectionViewModel DailyText { get; }

		public IHomeViewModel.IMeetingsSectionViewModel Meetings { get; }

		public IHomeViewModel.ITeachingToolboxSectionViewModel TeachingToolbox { get; }

		public IHomeViewModel.IWhatsNewSectionViewModel WhatsNew { get; }

		public IHomeViewModel.IFavoritesSectionViewModel Favorites { get; }

		public IHomeViewModel.IOnlineSectionViewModel Online { get; }

		public IObservable<IPlayerViewModel> PlayRequested { get; }

		public IObservable<IPublicationTocViewModel> NavigateToPublication { get; }

		public IObservable<IShareLinkViewModel> ShareLink { get; }

		public IObservable<IShareFileViewModel> ShareFile { get; }

		public IObservable<IPlaylistSelectorViewModel> SelectPlaylistRequested { get; }

		public ReactiveCommand<Unit, Unit> RefreshCatalogs { get; }

		public void Dispose() => _disposables.Dispose();
	}
}
