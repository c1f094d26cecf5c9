/*
 * Defines an attribute that names a supported platform; its constructor stores nothing.
 */
namespace System.Runtime.Versioning {
	/// <summary>
	/// Uses of this attribute are kept in compiled metadata only when the NEVER symbol is defined.
	/// </summary>
	[global::System.Diagnostics.Conditional ("NEVER")]
	[AttributeUsage (AttributeTargets.Assembly | AttributeTargets.Module | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Event, AllowMultiple = true, Inherited = false)]
	internal sealed class SupportedOSPlatformAttribute : Attribute {
		public SupportedOSPlatformAttribute (string platformName)
		{
		}
	}
}
