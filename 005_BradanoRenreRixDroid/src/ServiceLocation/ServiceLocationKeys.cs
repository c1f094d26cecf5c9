/*
 * Two int-backed keys, naming an application context and an activity context.
 */
namespace Bradano.RenreRix.Droid.ServiceLocation
{
    public enum ServiceLocationKeys : int
    {
        ApplicationContext,
        ActivityContext,
    }
}
