/*
 * Chooses the HTTP message handler by Android SDK level, falling back to the plain managed handler
 * below API 21.
 */
using System.Net.Http;
using Xamarin.Android.Net;

namespace Bradano.Meps.XPlat.Plugins
{
    public static class VersionAwareAndroidHttpClientHandlerFactory
    {
        public static HttpClientHandler Create()
        {
            // On API 21 and above, AndroidClientHandler is returned instead.
            if ((int)Android.OS.Build.VERSION.SdkInt < 21)
            {
                return new HttpClientHandler();
            }

            return new AndroidClientHandler();
        }
    }
}
