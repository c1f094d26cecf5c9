
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Bradano.RenreRix.Forms.Views.Home 
{
    public partial class ExpandedHomeSectionView : ContentView
	{
		public ExpandedHomeSectionView ()
		{
			InitializeComponent ();
		}

        /// <summary>
        /// A plain property, not bindable, so changing it raises no notification.
        /// </summary>
        public bool SimpleDisplay { get; set; }
    }
}
