/*
 * Declares a routing effect with the id "RenreRix.ButtonEffect"; its settable properties carry
 * button text alignment, truncation mode and a hover-style switch.
 */
using Bradano.RenreRix.Forms.Extensions;
using Bradano.RenreRix.Forms.Preferences;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Effects
{
    public class ButtonEffect : RoutingEffect
    {
        public ButtonEffect() : base("RenreRix.ButtonEffect") { }

        public TextAlignment? TextAlignment { get; set; }
        public ButtonTextTruncation? TruncationMode { get; set; }
        public bool DisableHoverStyle { get; set; }
    }
}
