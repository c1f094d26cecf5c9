/*
 * Forwards taps on this grid's scroll-left and scroll-right controls by invoking the
 * ScrollLeftRequested or ScrollRightRequested delegate on CollectionEffect, with this view as
 * sender.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Bradano.RenreRix.Forms.Views.Collection
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MediaItemGroupViewUwp : Grid
    {
        public MediaItemGroupViewUwp()
        {
            InitializeComponent();
        }

        void OnScrollLeftTapped(object sender, EventArgs e)
        {
            // The null-conditional invoke makes a tap do nothing when no handler is attached.
            CollectionEffect.ScrollLeftRequested?.Invoke(this, new EventArgs());
        }

        void OnScrollRightTapped(object sender, EventArgs e)
        {
            CollectionEffect.ScrollRightRequested?.Invoke(this, new EventArgs());
        }
    }
}
