/*
 * States of a sideloading operation: installing, completed or failed.
 */
namespace Bradano.RenreRix.Forms
{
    public enum SideloadingState
    {
        Installing,
        Completed,
        Failed
    }
}
