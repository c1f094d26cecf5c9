/*
 * Keeps the Android activity most recently created, started or resumed in a static property, so
 * code without its own activity reference can reach one. Pause, stop, save and destroy events
 * leave the value as it is.
 */
using Android.App;
using Android.OS;
using Android.Runtime;
using Application = Android.App.Application;

namespace Bradano.Meps.XPlat.Plugins;

internal class ActivityLifecycleCallbacks : Java.Lang.Object, Application.IActivityLifecycleCallbacks
{
	public static Android.App.Activity CurrentActivity { get; private set; }

	public static void Register(Android.App.Application app)
	{
		app.RegisterActivityLifecycleCallbacks(new ActivityLifecycleCallbacks());
	}

	public static void Register(Activity activity)
	{
		Register(activity.Application);
		// Set directly, since events the activity has already passed are not replayed to a new
		// callback.
		CurrentActivity = activity;
	}

	public void OnActivityCreated(Activity activity, Bundle? savedInstanceState)
		=> CurrentActivity = activity;

	public void OnActivityResumed(Activity activity)
		=> CurrentActivity = activity;

	public void OnActivityPaused(Activity activity)
	{
	}

	public void OnActivityDestroyed(Activity activity)
	{
	}

	public void OnActivitySaveInstanceState(Activity activity, Bundle outState)
	{
	}

	public void OnActivityStarted(Activity activity)
		=> CurrentActivity = activity;
	
	public void OnActivityStopped(Activity activity)
	{
	}
}
