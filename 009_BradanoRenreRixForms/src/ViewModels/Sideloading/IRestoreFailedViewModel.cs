/*
 * Label text for the dialog shown when a restore fails.
 */
namespace Bradano.RenreRix.Forms.ViewModels.Sideloading
{
    public interface IRestoreFailedViewModel
    {
        string RestoreFailedLabel { get; }
        string FailedExplanationLabel { get; }
        string CloseLabel { get; }
    }
}
