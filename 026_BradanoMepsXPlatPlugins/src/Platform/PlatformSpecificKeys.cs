/*
 * Default per-platform settings holder: an empty, mutable string-to-object table created once per
 * instance and never replaced.
 */
using System.Collections.Generic;

namespace Bradano.Meps.XPlat.Plugins.Platform;

internal class PlatformSpecificKeys<TPlatform, TElement> : IPlatformSpecificKeys<TPlatform, TElement>
	where TPlatform : IPlatform
{
	public PlatformSpecificKeys()
	{
		KeyedSpecifics = new Dictionary<string, object>();
	}

	public IDictionary<string, object> KeyedSpecifics { get; }
}
