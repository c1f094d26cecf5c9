/*
 * Declares the two labels shown after a restore succeeds.
 */
namespace Bradano.RenreRix.App.ViewModels.Sideloading
{
    public interface IRestoreSuccessViewModel
    {
        string RestoreSuccessLabel { get; }
        string CloseLabel { get; }
    }
}
