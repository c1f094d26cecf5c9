// Stand-in for Glide (Xamarin.Android.Glide): loads a picture from a file or over HTTP (to the host
// the device maps its URL to), decodes it with BitmapFactory and shows it in the image view on the
// main thread, telling the request listener how it went.
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Android.App;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Widget;
using Bumptech.Glide.Load;
using Bumptech.Glide.Load.Engine;
using Bumptech.Glide.Request;
using Bumptech.Glide.Request.Target;

namespace Bumptech.Glide
{
    public class Glide : Java.Lang.Object
    {
        public static RequestManager With(Android.Views.View view) => new RequestManager();
    }

    public class RequestManager : Java.Lang.Object
    {
        public RequestBuilder Load(string model) => new RequestBuilder(model);
    }

    public class RequestBuilder : Java.Lang.Object
    {
        private readonly string _model;
        private IRequestListener _listener;

        internal RequestBuilder(string model)
        {
            _model = model;
        }

        public RequestBuilder AddListener(IRequestListener listener)
        {
            _listener = listener;
            return this;
        }

        /// <summary>
        /// An earlier load into the same view is not cancelled, unlike Glide, which clears it, so
        /// two loads race and whichever finishes last is shown.
        /// </summary>
        public ITarget Into(ImageView view)
        {
            var target = new ImageViewTarget(view);
            var remote = _model.StartsWith("http://") || _model.StartsWith("https://");
            Task.Run(() =>
            {
                try
                {
                    using (var stream = remote ? Download(_model) : File.OpenRead(_model.StartsWith("file://") ? new Uri(_model).LocalPath : _model))
                    {
                        return BitmapFactory.DecodeStream(stream);
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is HttpRequestException || ex is UnauthorizedAccessException)
                {
                    return null;
                }
            }).ContinueWith(decoded => AndroidDevice.Post(() =>
            {
                if (decoded.Result == null)
                {
                    _listener?.OnLoadFailed(new GlideException("Failed to load resource " + _model), _model, target, false);
                    return;
                }

                var drawable = new BitmapDrawable(decoded.Result);
                // DataSource is only Local or Remote and the first-resource flag is always true,
                // since nothing is cached here; Glide also reports memory and disk cache hits.
                if (_listener?.OnResourceReady(drawable, _model, target, remote ? DataSource.Remote : DataSource.Local, true) != true)
                {
                    view.SetImageDrawable(drawable);
                }
            }));
            return target;
        }

        private static Stream Download(string url)
        {
            using (var client = new HttpClient())
            {
                return new MemoryStream(client.GetByteArrayAsync(AndroidDevice.MapHost(new Uri(url))).GetAwaiter().GetResult());
            }
        }
    }
}

namespace Bumptech.Glide.Load
{
    public enum DataSource
    {
        Local,
        Remote,
        DataDiskCache,
        ResourceDiskCache,
        MemoryCache
    }
}

namespace Bumptech.Glide.Load.Engine
{
    public class GlideException : Java.Lang.Exception
    {
        public GlideException(string message) : base(message)
        {
        }
    }
}

namespace Bumptech.Glide.Request
{
    public interface IRequestListener
    {
        bool OnLoadFailed(GlideException p0, Java.Lang.Object p1, ITarget p2, bool p3);

        bool OnResourceReady(Java.Lang.Object p0, Java.Lang.Object p1, ITarget p2, DataSource p3, bool p4);
    }
}

namespace Bumptech.Glide.Request.Target
{
    public interface ITarget
    {
    }

    public class ImageViewTarget : Java.Lang.Object, ITarget
    {
        public ImageViewTarget(ImageView view)
        {
            View = view;
        }

        public ImageView View { get; }
    }
}
