/*
 * Plain popup description types. Popup holds a title, a layout direction and one or more buttons.
 * PopupButton pairs label text with a button type and compares by both values.
 */
using System.Collections.Generic;
using static Validation.Requires;

namespace Bradano.RenreRix.Forms.Services.Popup
{
    public class Popup : IPopup
    {
        public Popup(IPopupButton button, PopupDirection direction = PopupDirection.Default, string title = null)
        {
            // A single button is wrapped in a one-element list, so consumers always see Buttons as
            // a sequence.
            NotNull(button, nameof(button));
            Buttons = new List<IPopupButton> { button };
            Direction = direction;
            Title = title;
        }

        public Popup(IEnumerable<IPopupButton> buttons, PopupDirection direction = PopupDirection.Default, string title = null)
        {
            NotNull(buttons, nameof(buttons));
            // The given sequence is stored as is, not copied, and Buttons stays settable after
            // construction.
            Buttons = buttons;
            Direction = direction;
            Title = title;
        }

        public string Title { get; }
        public IEnumerable<IPopupButton> Buttons { get; set; }
        public PopupDirection Direction { get;  }
    }

    public class PopupButton : IPopupButton
    {
        public PopupButton(string text, PopupButtonType button = PopupButtonType.Default)
        {
            Text = text;
            Button = button;
        }

        public string Text { get; }
        public PopupButtonType Button { get; }

        /// <summary>
        /// Two buttons match only when both text and type are equal, for example ("OK", Default)
        /// versus ("OK", another type) does not match.
        /// </summary>
        public bool Equals(IPopupButton obj) => obj != null
            && obj.Text == Text
            && obj.Button == Button;

        /// <summary>
        /// The hash uses only the type, so equal buttons always share a hash even when texts
        /// differ.
        /// </summary>
        public override int GetHashCode() => Button.GetHashCode();
    }
}
