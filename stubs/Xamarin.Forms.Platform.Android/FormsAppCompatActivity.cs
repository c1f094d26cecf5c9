// Stand-in for Xamarin.Forms.Platform.Android FormsAppCompatActivity: the activity that hosts a
// Xamarin.Forms Application; it is current once loaded, is told it started once created, and its
// platform shows the application's pages in the activity's window.
using global::Android.App;

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::AndroidX.AppCompat.App.AppCompatActivity
    {
        private Xamarin.Forms.Application _application;
        private Platform _platform;

        protected void LoadApplication(Xamarin.Forms.Application application)
        {
            Xamarin.Forms.Application.SetCurrentApplication(application);
            if (_application == null)
            {
                // The activity starts after OnCreate returns: the app hears OnStart then.
                AndroidDevice.MainThread.Post(_ => application.SendStart(), null);
            }

            _application = application;
            // The platform shows the application's pages in the activity's window.
            _platform = new Platform(this, application);
        }
    }
}
