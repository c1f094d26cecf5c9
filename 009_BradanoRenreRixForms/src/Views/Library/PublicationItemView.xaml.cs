/*
 * A Xamarin.Forms grid that shows one publication card and reacts to taps on the card and on its
 * more-menu. Each tap first checks that the view model's command can run. It then registers UI
 * handlers for the item's interactions, runs the command and waits for it to finish. The handlers
 * cover prompts, info messages, navigation and sharing. They are removed when the tap handler
 * returns, so they exist only while that command, and for the menu the popup, is in progress.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using CommonServiceLocator;
using ReactiveUI;
using Bradano.RenreRix.App.Publications;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.Forms.Interactions;
using Bradano.RenreRix.Forms.Services.Popup;
using Xamarin.Essentials;
using Xamarin.Forms;
using Bradano.RenreRix.Forms.Extensions;
using Bradano.RenreRix.Forms.Pages.Publications;
using Bradano.Meps.XPlat.Plugins;
using Bradano.RenreRix.App.Library;
using System.Reactive.Linq;

namespace Bradano.RenreRix.Forms.Views.Library
{
    public partial class PublicationItemView : Xamarin.Forms.Grid
    {
        public PublicationItemView()
        {
            InitializeComponent();
  
        }

        /// <summary>
        /// Backed by ShowLanguageNameAndFileSizeProperty, so XAML bindings can set it; the default
        /// is false.
        /// </summary>
        public bool ShowLanguageNameAndFileSize {
            get { return (bool)GetValue(ShowLanguageNameAndFileSizeProperty); }
            set { SetValue(ShowLanguageNameAndFileSizeProperty, value); }
        }

        /// <summary>
        /// Does nothing unless the binding context is a publication card view model.
        /// </summary>
        async void OnTapped(object sender, object e)
        {
            if (BindingContext is IPublicationCardViewModel viewModel)
            {
                // FirstAsync reads the command's current CanExecute value, so a disabled command
                // is never executed.
                if (await viewModel.Publication.Select.CanExecute.FirstAsync())
                {
                    // The handlers stay registered until this method returns, which is after
                    // Execute completes. This lets prompts raised during the command find a
                    // handler; in ReactiveUI an interaction with no handler throws.
                    using var _ = AttachInteractions(viewModel.Publication);

                    await viewModel.Publication.Select.Execute();
                }
            }
        }

        async void OnMenuTapped(object sender, EventArgs e)
        {
            if (BindingContext is IPublicationCardViewModel viewModel)
            {
                if (await viewModel.Publication.SelectMenu.CanExecute.FirstAsync())
                {
                    using var _ = AttachInteractions(viewModel.Publication);

                    // Looked up from the service locator on every menu tap.
                    var popupService = ServiceLocator.Current.GetInstance<IPopupService>();

                    var menu = await viewModel.Publication.SelectMenu.Execute();

                    // Shows the menu built by SelectMenu, anchored to the MoreMenu element. The
                    // handlers are still attached while the popup is open.
                    await popupService.Show(menu, MoreMenu);
                }
            }
        }

        /// <summary>
        /// All registrations go into one CompositeDisposable: the prompt and inform handlers and
        /// the navigation and share subscriptions. Disposing it removes all of them together.
        /// </summary>
        IDisposable AttachInteractions(IPublicationItemViewModel viewModel)
        {
            IDisposable inform = viewModel.Inform.RegisterHandler((interaction) =>
            {
                return Interactions.PromptHandlers.HandleInformAsync(interaction);
            });

            // The navigation subscription is observed on the main thread because pushing a page
            // must run there. PushAsync is called through Select, and its task is not awaited.
            return new CompositeDisposable(viewModel.Prompt.RegisterHandler(async (interaction) =>
            {
                var prompt = interaction.Input;
                switch (prompt)
                {
                    // A dismissed dialog and a declined dialog both count as Cancel.
                    case PromptDialog.PubliclyReserved:
                        {
                            var dialogResult = await Dialogs.ConfirmAsync(
                                ConfirmDialog
                                    .Create()
                                    .InternalPublicationPrompt());
                            // Dismissing or declining the dialog both map to Cancel.
                            interaction.SetOutput(dialogResult.Accepted ? PromptOption.Yes : PromptOption.Cancel);
                            break;
                        }
                    case PromptDialog.PendingUpdate:
                        {
                            // Prefers the issue title and falls back to the publication title when
                            // IssueTitle is null.
                            var name = viewModel.IssueTitle ?? viewModel.Title;
                            await PromptHandlers.HandlePendingUpdatePromptAsync(interaction, name);
                            break;
                        }
                    case PromptDialog.AssociatedMedia:
                        {
                            var dialogResult = await Dialogs.ConfirmAsync(
                                ConfirmDialog
                                    .Create()
                                    .DeletePublicationPrompt());
                            interaction.SetOutput(dialogResult.Accepted ? PromptOption.Yes : PromptOption.Cancel);
                            break;
                        }
                    default:
                        {
                            // Any prompt kind not listed above goes to the shared gatekeeper
                            // handler.
                            await Interactions.PromptHandlers.HandleGatekeeperPromptAsync(interaction);
                            break;
                        }
                }

            }), inform,
                  // Handle opening publications
                  viewModel.NavigateToPublication.ObserveOn(RxApp.MainThreadScheduler)
                                              .Select(vm => Navigation.PushAsync(new PublicationTocPage(vm)))
                                              .Subscribe(),
                  // Handle sharing links
                  viewModel.ShareLink.Subscribe((shareViewModel) =>
                  {
                      // The share text is the link's absolute URI plus the title. RequestAsync is
                      // started and not awaited.
                      var msg = new ShareTextRequest
                      {
                          Uri = shareViewModel.LinkUri.AbsoluteUri,
                          Title = shareViewModel.Title
                      };
                      Share.RequestAsync(msg);
                  })
            );
        }


        /// <summary>
        /// Registered as a one-way bool property owned by PublicationItemView, with a default of
        /// false.
        /// </summary>
        public static readonly BindableProperty ShowLanguageNameAndFileSizeProperty =
            BindableProperty.Create(nameof(ShowLanguageNameAndFileSize), typeof(bool), typeof(PublicationItemView), false, BindingMode.OneWay);


    }
}
