// Stand-in for Xamarin.Forms.Platform.Android Forms.Init: gives Xamarin.Forms its platform on the
// Android stand-in (Device.PlatformServices, Device.Info, the idiom, the system resources) and
// registers the renderers and effects the loaded assemblies export.
using Android.Content;
using Android.OS;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Xamarin.Forms
{
    public static class Forms
    {
        private static readonly object Gate = new object();

        public static bool IsInitialized { get; private set; }

        /// <summary>Called once before any Xamarin.Forms object is made; later calls keep the first platform.</summary>
        public static void Init(Context activity, Bundle bundle)
        {
            lock (Gate)
            {
                if (IsInitialized)
                {
                    return;
                }

                Device.PlatformServices = new AndroidPlatformServices();
                Device.Info = new AndroidDeviceInfo();
                // Android's Xamarin.Forms: a tablet from a smallest width of 600 dp.
                var display = global::Android.App.AndroidDevice.Display;
                Device.SetIdiom(System.Math.Min(display.WidthPixels, display.HeightPixels) / display.Density >= 600 ? TargetIdiom.Tablet : TargetIdiom.Phone);
                Device.SetFlowDirection(FlowDirection.LeftToRight);
                DependencyService.RegisterSingleton<ISystemResourcesProvider>(new AndroidSystemResourcesProvider());
                // The renderers and effects the loaded assemblies export.
                Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
                IsInitialized = true;
            }
        }
    }
}
