using Bradano.Meps.MepsUnit;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Views.Publications.Toc
{
    /// <summary>
    /// A publication's contents: the hero, the section selector and the selected section's items
    /// (PublicationTocView.xaml).
    /// </summary>
    public partial class PublicationTocView : ContentView
    {
        public PublicationTocView()
        {
            InitializeComponent();
        }
    }
}
