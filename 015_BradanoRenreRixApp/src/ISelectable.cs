/*
 * Item with settable selected and selection-enabled flags.
 */
namespace Bradano.RenreRix.App
{
    public interface ISelectable
    {
        bool Selected { get; set; }
        bool SelectionEnabled { get; set; }
    }
}
