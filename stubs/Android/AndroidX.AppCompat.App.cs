// Stand-in for AndroidX.AppCompat.App (Xamarin.AndroidX.AppCompat): AppCompatActivity.
namespace AndroidX.AppCompat.App
{
    public class AppCompatActivity : Android.App.Activity
    {
    }
}
