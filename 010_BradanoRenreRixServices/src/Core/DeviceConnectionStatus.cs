/*
 * Whether the device currently has a connection or not.
 */
namespace Bradano.RenreRix.Services.Core {

	public enum DeviceConnectionStatus {
		Connected,
		Disconnected
	}

}
