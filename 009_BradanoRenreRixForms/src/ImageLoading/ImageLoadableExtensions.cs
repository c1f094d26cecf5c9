/*
 * Extension helpers that build Xamarin.Forms image sources from file bytes for IImageLoadable
 * items.
 */
using System;
using System.IO;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Bradano.RenreRix.Core.IO;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.ImageLoading
{
    public static class ImageLoadableExtensions
    {
        public static IObservable<ImageSource> LoadImageSource(this IImageLoadable imageLoadable, Bradano.RenreRix.Core.IO.IFile file)
        {
            // Any error from the read is replaced by a null byte array, which becomes a null
            // ImageSource; otherwise each stream request gets a fresh MemoryStream over the same
            // bytes.
            return Observable.FromAsync(() => file?.ReadAllBytesAsync())
                .Catch(Observable.Return<byte[]>(null))
                .Select(bytes => bytes == null ? null : ImageSource.FromStream(() => new MemoryStream(bytes)));
        }

        public static ImageSource InvalidImageSource(this IImageLoadable imageLoadable) => ImageSource.FromStream(() => null);
    }
}
