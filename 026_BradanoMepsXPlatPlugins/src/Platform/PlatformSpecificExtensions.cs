/*
 * Read-side helpers for platform-specific settings: each public method fixes the platform marker
 * type and forwards to HasKey or GetKey, which first look for that platform's table in the
 * element's dictionary and then for the string key inside it. A missing platform table behaves the
 * same as a missing key.
 */
using System;
using System.Collections.Generic;

namespace Bradano.Meps.XPlat.Plugins.Platform;

internal static class PlatformSpecificExtensions
{
	public static bool HasAndroidSpecific<TElement>(this IPlatformSpecific<TElement> element, string key) =>
		element.PlatformSpecifics.HasKey<Android>(key);
	
	public static bool HasiOSSpecific<TElement>(this IPlatformSpecific<TElement> element, string key) =>
		element.PlatformSpecifics.HasKey<iOS>(key);
	
	public static bool HasWindowsSpecific<TElement>(this IPlatformSpecific<TElement> element, string key) =>
		element.PlatformSpecifics.HasKey<Windows>(key);

	public static TValue? GetAndroidSpecific<TElement, TValue>(this IPlatformSpecific<TElement> element, string key) =>
		element.PlatformSpecifics.GetKey<Android, TValue?>(key);
	
	public static TValue? GetiOSSpecific<TElement, TValue>(this IPlatformSpecific<TElement> element, string key) =>
		element.PlatformSpecifics.GetKey<iOS, TValue?>(key);
	
	public static TValue? GetWindowsSpecific<TElement, TValue>(this IPlatformSpecific<TElement> element, string key) =>
		element.PlatformSpecifics.GetKey<Windows, TValue?>(key);
	
	private static bool HasKey<TPlatform>(this IDictionary<Type, IPlatformSpecificKeys> collection, string key)
		where TPlatform : IPlatform
	{
		if (!collection.ContainsKey(typeof(TPlatform)))
		{
			return false;
		}
		
		var platformSpecifics = collection[typeof(TPlatform)];
		var keyedSpecifics = platformSpecifics.KeyedSpecifics;
		
		return keyedSpecifics.ContainsKey(key);
	}
	
	private static TValue? GetKey<TPlatform, TValue>(this IDictionary<Type, IPlatformSpecificKeys> collection, string key)
		where TPlatform : IPlatform
	{
		if (!collection.ContainsKey(typeof(TPlatform)))
		{
			// Missing platform or key yields default(TValue), so for bool a stored false and an
			// absent key look alike; the Has methods tell them apart.
			return default;
		}
		
		var platformSpecifics = collection[typeof(TPlatform)];
		var keyedSpecifics = platformSpecifics.KeyedSpecifics;
		
		if (!keyedSpecifics.ContainsKey(key))
		{
			return default;
		}

		// Example: after UseVerticalLayout, GetWindowsSpecific<IConfirmDialog,
		// bool>("UseVerticalLayout") unboxes the stored true here.
		return (TValue?) keyedSpecifics[key];
	}
}
