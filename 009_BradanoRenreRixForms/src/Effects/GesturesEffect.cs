/*
 * Routing effect with the id "RenreRix.GesturesEffect" and no settings of its own.
 */
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Effects
{
    public class GesturesEffect : RoutingEffect
    {
        public GesturesEffect() : base("RenreRix.GesturesEffect") { }
    }
}
