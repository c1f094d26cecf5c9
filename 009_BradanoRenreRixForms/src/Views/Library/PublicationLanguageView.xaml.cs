/*
 * Connects a publication row view to the view model in its binding context. On each context change
 * it tears down earlier subscriptions and then, when the context holds a publication, wires three
 * things: the menu stream that shows a popup, the prompt handler that shows confirm dialogs, and
 * the inform handler that shows alerts. All registrations share one CompositeDisposable, and the
 * _activated flag keeps a context from being wired twice. Deactivation must therefore run before
 * activation on every context change.
 */
using System;
using System.Linq;
using Bradano.Meps.XPlat.Plugins;
using Bradano.RenreRix.Forms.Interactions;
using Bradano.RenreRix.Forms.Services.Popup;
using Bradano.RenreRix.App.Publications;
using Bradano.RenreRix.App.Interaction;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ReactiveUI;
using Splat;
using Bradano.RenreRix.App.Strings;

using System.Reactive.Linq;
using System.Reactive.Disposables;
using Bradano.RenreRix.Forms.Extensions;
using System.Reactive;
using CommonServiceLocator;
using System.Collections.Generic;

namespace Bradano.RenreRix.Forms.Views.Library
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PublicationLanguageView : Grid, IEnableLogger
    {
        /// <summary>
        /// Holds the menu subscription and both interaction handler registrations. Clearing it
        /// disposes all of them and leaves the composite usable for the next activation.
        /// </summary>
        private readonly CompositeDisposable _disposables = new CompositeDisposable();
        /// <summary>
        /// Becomes true only after all three registrations are made, and becomes false again only
        /// in DeactivateIfRequired.
        /// </summary>
        private bool _activated = false;

        /// <summary>
        /// Defaults to true. When false, the more-menu button is hidden in the Installed and
        /// Available states.
        /// </summary>
        public static readonly BindableProperty ContextMenuVisibleProperty = BindableProperty.Create(
           nameof(ContextMenuVisible),
           typeof(bool),
           typeof(PublicationLanguageView),
           true,
           BindingMode.OneWay,
           null);

        public PublicationLanguageView()
        {
            // Loads the XAML, which defines MoreMenu, the element later passed as the popup
            // anchor.
            InitializeComponent();
        }

        public bool ContextMenuVisible
        {
            get { return (bool)GetValue(ContextMenuVisibleProperty); }
            set { SetValue(ContextMenuVisibleProperty, value); }
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // This order matters: ActivateIfRequired returns early while _activated is true, so
            // without clearing first, a new context would keep the old view model's handlers and
            // never get its own.
            DeactivateIfRequired();
            ActivateIfRequired();
        }

        /// <summary>
        /// Raised by the more-menu button, which exists only in the Installed and Available
        /// states.
        /// </summary>
        private void OnMenuTapped(object sender, EventArgs e)
        {
            // The property pattern matches only when Publication is non-null, so a tap with any
            // other context does nothing. The menu this produces is handled by the subscription in
            // ActivateIfRequired.
            if (BindingContext is IPublicationLanguageItemViewModel { Publication: { } viewModel })
            {
                viewModel.SelectMenu.InvokeCommand();
            }
        }

        private void ActivateIfRequired()
        {
            // Only a row holding an IPublicationItemViewModel gets handlers. A null or different
            // context leaves the view inactive.
            if (_activated || !(BindingContext is IPublicationLanguageItemViewModel { Publication: { } viewModel })) { return; }

            // The popup is UI work, so menu emissions are moved to the main thread before it is
            // built.
            viewModel.SelectMenu.ObserveOn(RxApp.MainThreadScheduler).Subscribe(async (menu) =>
            {
                var moreMenu = menu.Options.ToArray();
                // Buttons are added in option order, so a popup result maps straight back to an
                // option. For example, with options [Download, Delete (destructive)], a result of
                // 1 selects Delete, shown in the destructive style.
                var popupButtons = new List<PopupButton>();
                foreach (var m in moreMenu)
                {
                    popupButtons.Add(new PopupButton(m.Text, m.Destructive ? PopupButtonType.Destructive : PopupButtonType.Default));
                }
                var popup = new Popup(popupButtons);
                // The popup is anchored to the MoreMenu element, and the awaited result is the
                // index of the chosen button.
                var result = await ServiceLocator.Current.GetInstance<IPopupService>().ShowAsync(popup, MoreMenu);

                // The popup service returns -1 when no button was chosen; the menu is then
                // dismissed.
                if (result == -1)
                {
                    await menu.Dismiss.Execute();
                }
                else
                {
                    // A non-negative result indexes moreMenu, the full option list: there is
                    // one popup button for each option.
                    await moreMenu[result].Select.Execute();
                }
            }).DisposeWith(_disposables);

            // Every branch either sets an output for the view model to await or throws for an
            // unknown input.
            viewModel.Prompt
                .RegisterHandler(async interaction =>
                {
                    if (interaction.Input == PromptDialog.PubliclyReserved)
                    {
                        // Accept maps to Yes; any other response maps to Cancel.
                        var result = await Dialogs.ConfirmAsync(ConfirmDialog.Create().InternalPublicationPrompt());
                        interaction.SetOutput(result.Accepted ? PromptOption.Yes : PromptOption.Cancel);
                    }
                    else if (interaction.Input == PromptDialog.PendingUpdate)
                    {
                        // Android shows its own confirm dialog with Download and Later buttons,
                        // while other platforms hand the interaction to the shared PromptHandlers
                        // helper.
                        if (Device.RuntimePlatform == Device.Android)
                        {
                            var result = await Dialogs.ConfirmAsync(
                                ConfirmDialog.Create()
                                    .SetTitle(viewModel.ShortTitle)
                                    .SetMessage(AppResources.message_updated_publication)
                                    .SetAcceptButton(AppResources.action_download)
                                    .SetCancelButton(AppResources.action_later));

                            // Declining here yields Later rather than Cancel.
                            interaction.SetOutput(result.Accepted ? PromptOption.Yes : PromptOption.Later);
                        }
                        else
                        {
                            await PromptHandlers.HandlePendingUpdatePromptAsync(interaction, UpdateItemType.Publication, viewModel.ShortTitle);
                        }
                    }
                    else if (interaction.Input == PromptDialog.AssociatedMedia)
                    {
                        // Accept maps to Yes; any other response maps to Cancel.
                        var result = await Dialogs.ConfirmAsync(ConfirmDialog.Create().DeletePublicationPrompt());
                        interaction.SetOutput(result.Accepted ? PromptOption.Yes : PromptOption.Cancel);
                    }
                    else
                    {
                        // An unmatched input throws before any dialog appears, so the interaction
                        // gets no output.
                        var result = interaction.Input switch
                        {
                            PromptDialog.OfflineMode => await Dialogs.ConfirmAsync(ConfirmDialog.Create().OfflineModePrompt()),
                            PromptDialog.StreamOverCellular => await Dialogs.ConfirmAsync(ConfirmDialog.Create().StreamOverCellularPrompt()),
                            PromptDialog.DownloadOverCellular => await Dialogs.ConfirmAsync(ConfirmDialog.Create().DownloadOverCellularPrompt()),
                            _ => throw new ArgumentOutOfRangeException("Alert not implemented.")
                        };

                        // On these cellular and offline prompts the positive (accept) button means
                        // allowing the action once and the neutral (secondary) button means opening
                        // settings. Any other button cancels.
                        switch (result.Button.Action)
                        {
                            case DialogButtonAction.Positive:
                                interaction.SetOutput(PromptOption.JustOnce);
                                break;
                            case DialogButtonAction.Neutral:
                                interaction.SetOutput(PromptOption.Settings);
                                break;
                            default:
                                interaction.SetOutput(PromptOption.Cancel);
                                break;
                        }
                    }
                })
                .DisposeWith(_disposables);

            // Inform dialogs only acknowledge a condition: the handler waits until the alert
            // completes and then returns Unit.
            viewModel.Inform
                .RegisterHandler(async interaction =>
                {
                    switch (interaction.Input)
                    {
                        case InformDialog.NoInternet:
                            await Dialogs.AlertAsync(AlertDialog.Create().NoInternet());
                            break;

                        case InformDialog.RequestTimedOut:
                            await Dialogs.AlertAsync(AlertDialog.Create().RequestTimedOut());
                            break;

                        case InformDialog.InstallationFailed:
                            await Dialogs.AlertAsync(AlertDialog.Create().InstallationFailed());
                            break;

                        case InformDialog.InstallationFailedInsufficientSpace:
                            await Dialogs.AlertAsync(AlertDialog.Create().InstallationFailedInsufficientSpace());
                            break;

                        case InformDialog.PublicationUnavailable:
                            await Dialogs.AlertAsync(AlertDialog.Create().PublicationUnavailable());
                            break;

                        default:
                            // An unmatched input throws here, so SetOutput below is never reached
                            // for it.
                            throw new ArgumentOutOfRangeException("Alert not implemented.");
                    }

                    // Setting the output only after the awaited alert keeps the view model waiting
                    // until the user has seen the message.
                    interaction.SetOutput(System.Reactive.Unit.Default);
                })
                .DisposeWith(_disposables);

            _activated = true;
        }

        private void DeactivateIfRequired()
        {
            // A view that was never activated has nothing to dispose, so the method returns early.
            if (!_activated)
            {
                return;
            }

            // Disposing the registrations detaches this view from the previous view model, so a
            // reused row will not handle interactions for an item it no longer shows.
            _disposables.Clear();
            _activated = false;
        }
    }
}
