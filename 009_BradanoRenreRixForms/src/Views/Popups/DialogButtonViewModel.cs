/*
 * An immutable dialog button model that holds a label, a default-display flag and the command run
 * when the button is selected. The command is built either from an optional callback or supplied
 * by the caller.
 */
using System;
using System.Reactive;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace Bradano.RenreRix.Forms.Views.Popups
{
    #nullable enable
    public sealed class DialogButtonViewModel : ReactiveObject, IDialogButtonViewModel
    {
        public DialogButtonViewModel(
            string text,
            bool displayAsDefault = false,
            Action? selectAction = null)
        {
            Text = text;
            DisplayAsDefault = displayAsDefault;

            // Wraps the optional callback so every button built this way has a command that emits
            // Unit, even with no callback. DialogPopupViewModel relies on that emission to
            // dismiss.
            Command = ReactiveCommand.Create(() =>
            {
                selectAction?.Invoke();
                return Unit.Default;
            });
        }

        public DialogButtonViewModel(
            string text,
            bool displayAsDefault,
            ReactiveCommand<Unit, Unit> command)
        {
            Text = text;
            DisplayAsDefault = displayAsDefault;

            Command = command;
        }
        
        public string Text { get; }

        public bool DisplayAsDefault { get; }

        public ReactiveCommand<Unit, Unit> Command { get; }
    }
}
