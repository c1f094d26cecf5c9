/*
 * Xamarin.Forms page whose constructor only loads its layout from XAML.
 */
using Bradano.RenreRix.Forms.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Bradano.RenreRix.Forms.Pages.Coaching
{
    public partial class CoachingTipLottiePage : ContentPage
    {
        public CoachingTipLottiePage()
        {
            // Without this call the page shows no content.
            InitializeComponent();
        }
    }
}
