using System;
using Bradano.RenreRix.App.Player.Markers;
using Bradano.RenreRix.App;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Views.Player
{
    public partial class VideoMarkerView : Grid
    {
        public VideoMarkerView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The same tap also runs GoToMarker through the recognizer, so this handler only
        /// toggles selection.
        /// </summary>
        void OnMarkerTapped(object sender, EventArgs e)
        {
            // Does nothing when the binding context is not a marker view model.
            if (BindingContext is IMediaMarkerViewModel viewModel)
            {
                viewModel.ToggleSelected();
            }
        }
    }
}
