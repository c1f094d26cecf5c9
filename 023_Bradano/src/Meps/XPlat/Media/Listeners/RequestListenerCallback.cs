/*
 * Adapts Glide's IRequestListener to two delegates. A failed load passes its GlideException to the
 * first delegate, and a finished load passes the loaded resource to the optional second; neither
 * callback consumes the event.
 */
using System;
using Bumptech.Glide.Load;
using Bumptech.Glide.Load.Engine;
using Bumptech.Glide.Request;
using Bumptech.Glide.Request.Target;
using Java.Lang;

namespace Bradano.Meps.XPlat.Media.Listeners
{
    internal class RequestListenerCallback : Java.Lang.Object, IRequestListener
    {
        private readonly Action<GlideException> _onLoadFailed;
        private readonly Action<Java.Lang.Object> _onResourceReady;

        public RequestListenerCallback(Action<GlideException> onLoadFailed, 
            Action<Java.Lang.Object> onResourceReady = default)
        {
            _onLoadFailed = onLoadFailed;
            // onResourceReady may stay null, but onLoadFailed is called without a check, so it
            // must be supplied.
            _onResourceReady = onResourceReady;
        }
        
        public bool OnLoadFailed(GlideException p0, Java.Lang.Object p1, ITarget p2, bool p3)
        {
            _onLoadFailed(p0);
            // Make sure the event keeps bubbling
            return false;
        }

        public bool OnResourceReady(Java.Lang.Object p0, Java.Lang.Object p1, ITarget p2, DataSource p3, bool p4)
        {
            _onResourceReady?.Invoke(p0);
            // Make sure the event keeps bubbling
            return false;
        }
    }
}
