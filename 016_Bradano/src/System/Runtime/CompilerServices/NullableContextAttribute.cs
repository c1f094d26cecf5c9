/*
 * Sets a default nullable context for a type, method or delegate; the C# compiler recognizes it by
 * name.
 */
#pragma warning disable 1591

namespace System.Runtime.CompilerServices
{
	using System;
	using Microsoft.CodeAnalysis;

	[global::Microsoft.CodeAnalysis.EmbeddedAttribute]
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Interface | AttributeTargets.Delegate, AllowMultiple = false, Inherited = false)]
	internal sealed class NullableContextAttribute : Attribute
	{
		/// <summary>
		/// The flag argument is discarded, so the attribute holds no state.
		/// </summary>
		public NullableContextAttribute(byte B)
		{
		}
	}
}

#pragma warning restore 1591
