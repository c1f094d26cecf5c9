/*
 * Install states carry explicit values: Installing is 0, Completed is 1 and Failed is 2.
 */
namespace Bradano.RenreRix.App.ViewModels.Sideloading
{
    public enum SideloadingState
    {
        Installing = 0,
        Completed = 1,
        Failed = 2
    }
}
