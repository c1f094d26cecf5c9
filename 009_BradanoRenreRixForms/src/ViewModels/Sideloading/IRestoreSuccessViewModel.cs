/*
 * Label text for the dialog shown after a successful restore.
 */
namespace Bradano.RenreRix.Forms.ViewModels.Sideloading
{
    public interface IRestoreSuccessViewModel
    {
        string RestoreSuccessLabel { get; }
        string CloseLabel { get; }
    }
}
