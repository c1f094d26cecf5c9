/*
 * Shares a link through the Xamarin.Essentials share sheet as a text request with the link's
 * absolute URI and a title.
 */
using System;
using Xamarin.Essentials;
using System.Reactive;
using System.Reactive.Threading.Tasks;
using System.Drawing;

namespace Bradano.RenreRix.Forms.Services.Share
{
    public sealed class XamarinEssentialsShare : IShare
    {
        /// <summary>
        /// The observable emits once when the share task completes, or errors if it faults.
        /// </summary>
        public IObservable<Unit> RequestShareLink(Uri link, string title, Rectangle? iPadPresentationBounds = default) =>
            Xamarin.Essentials.Share.RequestAsync(new ShareTextRequest
            {
                Uri = link.AbsoluteUri,
                Title = title,
            }).ToObservable();
    }
}
