/*
 * Exposes the device's internet reachability and active connection types as observable streams.
 * Each public property first checks an async-flow-local test substitute, then falls back to shared
 * streams built over the cross-platform connectivity plugin. Those streams merge a fresh read of
 * the current state with later change events. They replay the latest value to new subscribers and
 * stay attached to plugin events only while subscribed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using Plugin.Connectivity;
using Plugin.Connectivity.Abstractions;

namespace Bradano.Meps.XPlat.Plugins
{
	internal static class Connectivity
	{
		/// <summary>
		/// Read once when the class is first initialised, and every shared stream below uses this
		/// same plugin instance.
		/// </summary>
		static readonly Plugin.Connectivity.Abstractions.IConnectivity ConnectivityPlugin = CrossConnectivity.Current;

		/// <summary>
		/// Being AsyncLocal, a substitute set in one async flow is seen only by that flow and the
		/// tasks it starts, so parallel tests don't see each other's instance.
		/// </summary>
		static readonly AsyncLocal<IConnectivity> LocalTestInstance = new AsyncLocal<IConnectivity>();

		internal static IConnectivity TestInstance
		{
			get
			{
				return LocalTestInstance.Value;
			}
			set
			{
				LocalTestInstance.Value = value;
			}
		}

		internal static IObservable<bool> InternetConnected
		{
			get
			{
				// The platform stream is used when no substitute is set, or when the substitute's
				// property returns null.
				return TestInstance?.InternetConnected ?? PlatformInternetConnected;
			}
		}

		internal static IObservable<IEnumerable<ConnectionType>> ActiveConnections
		{
			get
			{
				return TestInstance?.ActiveConnections ?? PlatformActiveConnections;
			}
		}

		/// <summary>
		/// The starting IsConnected value is read each time the shared source connects, not per
		/// subscriber. Replay(1) hands each new subscriber the latest value at once. RefCount
		/// attaches the plugin event handler only while someone is subscribed.
		/// </summary>
		static readonly IObservable<bool> SharedInternetConnected =
			Observable.Merge(
					Observable.Defer(() => Observable.Return(ConnectivityPlugin.IsConnected)),
					Observable
						.FromEvent<ConnectivityChangedEventHandler, ConnectivityChangedEventArgs>(
							handler => (s, e) => handler(e),
							x => ConnectivityPlugin.ConnectivityChanged += x,
							x => ConnectivityPlugin.ConnectivityChanged -= x
						)
						.Select(e => e.IsConnected)
				)
				.Replay(1)
				.RefCount();

		/// <summary>
		/// Built the same way as SharedInternetConnected. Each value is an unmaterialised LINQ
		/// projection, so the mapping runs again every time a subscriber enumerates it.
		/// </summary>
		static readonly IObservable<IEnumerable<global::Bradano.Meps.XPlat.Plugins.ConnectionType>> SharedActiveConnections =
			Observable.Merge(
					Observable.Defer(() => Observable.Return(ConnectivityPlugin.ConnectionTypes.Select(ConvertToConnectionType))),
					Observable
						.FromEvent<ConnectivityTypeChangedEventHandler, ConnectivityTypeChangedEventArgs>(
							handler => (s, e) => handler(e),
							x => ConnectivityPlugin.ConnectivityTypeChanged += x,
							x => ConnectivityPlugin.ConnectivityTypeChanged -= x
						)
						.Select(e => e.ConnectionTypes.Select(ConvertToConnectionType))
				)
				.Replay(1)
				.RefCount();

		/// <summary>
		/// Desktop maps to Ethernet, WiFi and Wimax both map to WiFi, and any plugin value not
		/// listed becomes Other.
		/// </summary>
		static ConnectionType ConvertToConnectionType(Plugin.Connectivity.Abstractions.ConnectionType type)
		{
			switch (type)
			{
				case Plugin.Connectivity.Abstractions.ConnectionType.Bluetooth:
					return ConnectionType.Bluetooth;
				case Plugin.Connectivity.Abstractions.ConnectionType.Cellular:
					return ConnectionType.Cellular;
				case Plugin.Connectivity.Abstractions.ConnectionType.Desktop:
					return ConnectionType.Ethernet;
				case Plugin.Connectivity.Abstractions.ConnectionType.WiFi:
				case Plugin.Connectivity.Abstractions.ConnectionType.Wimax:
					return ConnectionType.WiFi;
				default:
					return ConnectionType.Other;
			}
		}

		static IObservable<bool> PlatformInternetConnected
		{
			get
			{
				return SharedInternetConnected;
			}
		}

		static IObservable<IEnumerable<global::Bradano.Meps.XPlat.Plugins.ConnectionType>> PlatformActiveConnections
		{
			get
			{
				return SharedActiveConnections;
			}
		}
	}
}
