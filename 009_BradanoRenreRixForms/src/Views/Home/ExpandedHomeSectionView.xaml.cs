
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
        /// Bindable, so the cards made before it is set follow it: the simple display leaves out the
        /// items' language and size.
        /// </summary>
        public static readonly BindableProperty SimpleDisplayProperty = BindableProperty.Create(
            nameof(SimpleDisplay), typeof(bool), typeof(ExpandedHomeSectionView), false);

        public bool SimpleDisplay { get => (bool)GetValue(SimpleDisplayProperty); set => SetValue(SimpleDisplayProperty, value); }
    }
}
