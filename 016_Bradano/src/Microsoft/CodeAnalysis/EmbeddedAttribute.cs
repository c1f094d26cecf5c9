/*
 * Empty, internal marker attribute that is also applied to itself.
 */
#pragma warning disable 1591

namespace Microsoft.CodeAnalysis
{
	using System;

    [global::Microsoft.CodeAnalysis.EmbeddedAttribute]
	internal sealed class EmbeddedAttribute : Attribute
	{
	}
}

#pragma warning restore 1591
