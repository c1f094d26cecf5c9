/*
 * Factories for dialog view models whose Buttons list is fixed at construction. Each factory
 * merges Dismiss with the button commands, and every button result is mapped to a Dismiss
 * execution. Take(1) ends the subscription after the first emission, so later clicks no longer
 * trigger Dismiss.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Bradano.RenreRix.App.Strings;

namespace Bradano.RenreRix.Forms.Views.Popups
{
    public sealed class DialogPopupViewModel : ReactiveObject, IDialogPopupViewModel
    {
        public ReactiveCommand<Unit, Unit> Dismiss { get; } = ReactiveCommand.Create(() => Unit.Default);

        DialogPopupViewModel(
            string title,
            params IDialogButtonViewModel[] buttons)
        {
            Title = title;
            IEnumerable<IDialogButtonViewModel> collection = buttons;
            // A null buttons array, for example an explicit null passed to params, falls back to
            // an empty list.
            Buttons = new ObservableCollection<IDialogButtonViewModel>(collection ?? Enumerable.Empty<IDialogButtonViewModel>());
        }
        
        public string Title { get; }

        public ObservableCollection<IDialogButtonViewModel> Buttons { get; }

        public static DialogPopupViewModel Create(
            string title,
            string dismissButtonLabel = null)
        {
            // Without a label this single button uses the localized cancel text and no callback,
            // so its only effect is to trigger Dismiss.
            var dismissButton = new DialogButtonViewModel(dismissButtonLabel ?? AppResources.action_cancel);
            var dialog = new DialogPopupViewModel(title, dismissButton);
            dialog.Dismiss
                .Merge(dismissButton.Command.SelectMany(_ => dialog.Dismiss.Execute()))
                .Take(1)
                .Subscribe();
            return dialog;
        }

        public static DialogPopupViewModel Create(
            string title,
            params IDialogButtonViewModel[] buttons)
        {
            var dialog = new DialogPopupViewModel(title, buttons);
            dialog.Dismiss
                .Merge(buttons.Select(button => button.Command).Merge()
                    .SelectMany(_ => dialog.Dismiss.Execute()))
                .Take(1)
                .Subscribe();
            return dialog;
        }
    }
}
