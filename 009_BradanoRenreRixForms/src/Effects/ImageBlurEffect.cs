using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Effects
{
    /// <summary>
    /// Resolves to the platform effect registered under the id RenreRix.ImageBlurEffect.
    /// LandscapeTileImage looks it up by that same id.
    /// </summary>
    public class ImageBlurEffect : RoutingEffect
    {
        public ImageBlurEffect() : base("RenreRix.ImageBlurEffect")
        {
        }
    }
}
