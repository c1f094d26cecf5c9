// Stand-in for Xamarin.Essentials Share and its requests, written from this app's callers.
// Each request is handed to the device stand-in through the settable Handler; without one it is
// only kept in LastRequest.
using System;
using System.Drawing;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Share
    {
        /// <summary>Shows the share sheet for a request and completes when it is dismissed.</summary>
        public static Func<ShareRequestBase, Task> Handler { get; set; }

        /// <summary>The last request made.</summary>
        public static ShareRequestBase LastRequest { get; private set; }

        public static Task RequestAsync(ShareTextRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            if (string.IsNullOrEmpty(request.Text) && string.IsNullOrEmpty(request.Uri))
            {
                throw new ArgumentException("Both the text and the uri are empty.", nameof(request));
            }
            return Hand(request);
        }

        public static Task RequestAsync(ShareFileRequest request)
        {
            if (request?.File == null)
            {
                throw new ArgumentException("The request has no file.", nameof(request));
            }
            return Hand(request);
        }

        private static Task Hand(ShareRequestBase request)
        {
            LastRequest = request;
            var handler = Handler;
            return handler == null ? Task.CompletedTask : handler(request);
        }
    }

    public abstract class ShareRequestBase
    {
        public string Title { get; set; }

        /// <summary>Where the share sheet points from, on screens that show it as a popover.</summary>
        public Rectangle PresentationSourceBounds { get; set; } = Rectangle.Empty;
    }

    public class ShareTextRequest : ShareRequestBase
    {
        public string Text { get; set; }

        public string Uri { get; set; }
    }

    public class ShareFileRequest : ShareRequestBase
    {
        public ShareFile File { get; set; }
    }

    public class ShareFile : FileBase
    {
        public ShareFile(string fullPath) : base(fullPath)
        {
        }
    }
}
