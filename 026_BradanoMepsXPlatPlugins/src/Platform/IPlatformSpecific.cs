/*
 * Elements carry per-platform settings as a map from platform marker type to a string-keyed table
 * of values.
 */
using System;
using System.Collections.Generic;

namespace Bradano.Meps.XPlat.Plugins.Platform;

public interface IPlatformSpecificKeys
{
	IDictionary<string, object> KeyedSpecifics { get; }
}

public interface IPlatformSpecific<out TElement>
{
	IDictionary<Type, IPlatformSpecificKeys> PlatformSpecifics { get; }
	
	IPlatformSpecificKeys<TPlatform, TElement> On<TPlatform>() where TPlatform : IPlatform;
}
