using System.Collections.Generic;

namespace Bradano.RenreRix.Forms.Services.Popup
{
    /// <summary>
    /// A menu of buttons shown next to an anchor; the index of the tapped button is the answer.
    /// </summary>
    public interface IPopup
    {
        string Title { get; }
        IEnumerable<IPopupButton> Buttons { get; }
        PopupDirection Direction { get; }
    }

    public interface IPopupButton
    {
        string Text { get; }
        PopupButtonType Button { get; }
    }

    public enum PopupDirection
    {
        Default,
    }

    public enum PopupButtonType
    {
        Default,
        Destructive,
        Selected,
    }

    /// <summary>
    /// The part of a page a menu opened from its toolbar is anchored to.
    /// </summary>
    public enum ToolbarContext
    {
        Top,
    }
}
