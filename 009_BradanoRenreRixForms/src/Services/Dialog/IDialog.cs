/*
 * Dialog made of a content page plus an optional dismiss button and its text.
 */
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Services.Dialog
{
    public interface IDialog
    {
        ContentPage Content { get; }
        string DismissButtonText { get; }
        bool HasDismissButton { get; }
    }
}
