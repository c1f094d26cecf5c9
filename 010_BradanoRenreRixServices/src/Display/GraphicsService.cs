using Xamarin.Essentials;

namespace Bradano.RenreRix.Services.Display
{
    /// <summary>
    /// The main display's density is the scale from logical lengths to physical pixels.
    /// </summary>
    internal sealed class GraphicsService : IGraphicsService
    {
        public float PixelScale => (float)DeviceDisplay.MainDisplayInfo.Density;
    }
}
