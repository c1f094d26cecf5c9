using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Services
{
    /// <summary>
    /// The platform's view behind a Xamarin.Forms view, for pickers anchored to it.
    /// </summary>
    public interface INativeViewService
    {
        object GetNativeView(VisualElement view);
    }
}
