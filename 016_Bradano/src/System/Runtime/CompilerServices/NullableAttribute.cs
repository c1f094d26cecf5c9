/*
 * Nullable-annotation marker that the C# compiler recognizes by name; internal and embedded, and
 * it stores none of its arguments.
 */
#pragma warning disable 1591

namespace System.Runtime.CompilerServices
{
    using System;
    using Microsoft.CodeAnalysis;

	[global::Microsoft.CodeAnalysis.EmbeddedAttribute]
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Event | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]
	internal sealed class NullableAttribute : Attribute
	{
        /// <summary>
        /// Form taking one flag for the whole annotated item.
        /// </summary>
        public NullableAttribute(byte N)
        {
        }

        /// <summary>
        /// Form taking one flag for each part of the annotated type.
        /// </summary>
        public NullableAttribute(byte[] N)
        {
        }
	}
}

#pragma warning restore 1591
