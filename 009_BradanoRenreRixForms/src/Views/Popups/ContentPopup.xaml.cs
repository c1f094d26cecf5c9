/*
 * Popup page that shows whatever view is assigned to PopupContent, which is stored as the Content
 * of the ContentContainer element created by InitializeComponent.
 */
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Views.Popups
{
    public partial class ContentPopup : PopupPage
    {
        public ContentPopup()
        {
            InitializeComponent();
        }

        public View PopupContent
        {
            get => ContentContainer.Content;
            set => ContentContainer.Content = value;
        }
    }
}
