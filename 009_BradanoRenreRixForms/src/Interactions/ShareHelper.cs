/*
 * Presents the share sheet for a file or a link view model, anchored at a point taken from the
 * container's page bounds.
 */
using System.Reactive;
using CommonServiceLocator;
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Media;
using Bradano.RenreRix.Forms.Extensions;
using Bradano.RenreRix.Forms.Services.Share;
using ReactiveUI;
using Xamarin.Essentials;
using Xamarin.Forms;
using System;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Validation;

namespace Bradano.RenreRix.Forms.Interactions
{
    public static class ShareHelper
    {
        public static IObservable<Unit> Show(this IShareFileViewModel viewModel, VisualElement container)
        {
            // GetBoundsForShareMenu gives a rectangle at three quarters of the page width and one
            // quarter of its height; a 400 by 800 page gives (300, 200, 300, 200).
            var request = new ShareFileRequest
            {
                Title = viewModel.Title,
                File = new ShareFile(viewModel.FilePath),
                PresentationSourceBounds = container.GetBoundsForShareMenu()
            };
            // Share.RequestAsync starts as soon as Show is called. NotifyComplete executes only
            // after that task finishes, and only once the returned observable is subscribed.
            return Share.RequestAsync(request).ToObservable()
                .SelectMany(_ => viewModel.NotifyComplete.Execute());
        }

        public static IObservable<Unit> Show(this IShareLinkViewModel viewModel, VisualElement container)
        {
            // Link sharing goes to the IShare service resolved from the service locator, and its
            // observable is returned as is.
            return ServiceLocator.Current.GetInstance<IShare>().RequestShareLink(
                viewModel.LinkUri, viewModel.Title, container.GetBoundsForShareMenu());
        }
    }
}
