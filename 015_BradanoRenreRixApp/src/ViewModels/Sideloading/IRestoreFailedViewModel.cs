/*
 * Declares the text shown when a restore fails: a title, an explanation and a close label.
 */
namespace Bradano.RenreRix.App.ViewModels.Sideloading
{
    public interface IRestoreFailedViewModel
    {
        string RestoreFailedLabel { get; }
        string FailedExplanationLabel { get; }

        string CloseLabel { get; }
    }
}
