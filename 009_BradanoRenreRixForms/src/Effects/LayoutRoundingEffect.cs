/*
 * A routing effect resolved by the id RenreRix.LayoutRoundingEffect, carrying a UseLayoutRounding
 * flag.
 */
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Effects
{
    public class LayoutRoundingEffect : RoutingEffect
    {
        public LayoutRoundingEffect() : base("RenreRix.LayoutRoundingEffect")
        {
        }

        public bool UseLayoutRounding { get; set; }
    }
}
