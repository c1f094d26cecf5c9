/*
 * The two lifecycle states the app can be in: running or suspended.
 */
namespace Bradano.RenreRix.Services.Core {

	public enum AppLifecycleState {
		Running,
		Suspended
	}

}
