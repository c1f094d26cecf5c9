/*
 * Item exposing an image source with its FFImageLoading cache type.
 */
using FFImageLoading.Cache;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.ImageLoading
{
    public interface IImageLoadable
    {
        ImageSource ImageSource { get; }
        CacheType CacheType { get; }
    }
}
