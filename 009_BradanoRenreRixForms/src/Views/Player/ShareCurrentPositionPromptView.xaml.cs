/*
 * Grid-based prompt view whose markup is loaded by InitializeComponent; a tap handler toggles the
 * MarkerLink checked state.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Bradano.RenreRix.Forms.Views.Player
{
    public partial class ShareCurrentPositionPromptView : Grid
    {
        public ShareCurrentPositionPromptView()
        {
            InitializeComponent();
        }

        private void OnMarkerLinkTapped(object sender, EventArgs e)
        {
            // Each tap inverts the current value, so two taps restore the starting state.
            MarkerLink.IsChecked = !MarkerLink.IsChecked;
        }
    }
}
