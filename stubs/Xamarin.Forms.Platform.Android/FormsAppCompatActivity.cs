// Stand-in for Xamarin.Forms.Platform.Android FormsAppCompatActivity: the activity that hosts a
// Xamarin.Forms Application; it is current once loaded and is told it started once created.
using global::Android.App;

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::AndroidX.AppCompat.App.AppCompatActivity
    {
        private Xamarin.Forms.Application _application;

        protected void LoadApplication(Xamarin.Forms.Application application)
        {
            Xamarin.Forms.Application.SetCurrentApplication(application);
            if (_application == null)
            {
                // The activity starts after OnCreate returns: the app hears OnStart then.
                AndroidDevice.MainThread.Post(_ => application.SendStart(), null);
            }

            _application = application;
        }
    }
}
