using System.Net.Http;

using Android.OS;

namespace Bradano.Meps.XPlat.Core.Http
{
    /// <summary>
    /// Native-based message handler appropriate for the current Android system.
    /// </summary>
    internal class NativeMessageHandler: DelegatingHandler
    {
        /// <summary>
        /// Chosen once per process in the static constructor and shared by every
        /// NativeMessageHandler instance as its inner handler.
        /// </summary>
        private static readonly HttpMessageHandler VersionAwareNativeMessageHandler;

        static NativeMessageHandler()
        {
            // Before Lollipop the managed HttpClientHandler is used; from Lollipop on,
            // AndroidClientHandler sends requests through the platform's native network stack.
            VersionAwareNativeMessageHandler = Build.VERSION.SdkInt < BuildVersionCodes.Lollipop
                                               ? (HttpMessageHandler) new HttpClientHandler()
                                               : new Xamarin.Android.Net.AndroidClientHandler();
        }

        public NativeMessageHandler()
            : base(VersionAwareNativeMessageHandler)
        {
        }

        protected override void Dispose(bool disposing)
        {
            // The inner handler is shared by every instance, so it is not disposed with this one.
            base.Dispose(false);
        }
    }
}
