/*
 * Immutable description of a dialog: a required ContentPage plus optional dismiss-button text.
 */
using System;
using System.Runtime.CompilerServices;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive;
using Xamarin.Forms;
using Validation;

namespace Bradano.RenreRix.Forms.Services.Dialog
{
    public class Dialog : IDialog
    {
        public Dialog(ContentPage page, string? dismissButtonText = null)
        {
            page.RequiresNotNull(nameof(page));
    
            Content = page;
            DismissButtonText = dismissButtonText;
            // Null and empty text both mean there is no dismiss button, but whitespace-only text
            // still counts as having one.
            HasDismissButton = !String.IsNullOrEmpty(dismissButtonText);
        }

        public ContentPage Content { get; }

        public string? DismissButtonText { get; }

        public bool HasDismissButton { get; }
    }
}
