using Bradano.Meps.MepsUnit;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Views.Publications.Toc
{
    /// <summary>
    /// The constructor sets no Content, so this view displays nothing.
    /// </summary>
    public class PublicationTocView : ContentView
    {
        public PublicationTocView()
        {
        }
    }
}
