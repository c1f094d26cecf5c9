/*
 * A routing effect resolved by the id RenreRix.ListViewEffect, carrying a SelectedBackgroundColor
 * value.
 */
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Effects
{
    public class ListViewEffect : RoutingEffect
    {
        public ListViewEffect() : base("RenreRix.ListViewEffect")
        {
        }

        public Color SelectedBackgroundColor { get; set; }
    }
}
