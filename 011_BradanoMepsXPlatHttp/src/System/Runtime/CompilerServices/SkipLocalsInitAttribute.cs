using System;

#pragma warning disable IDE0005, RCS1025
#if (!NET5_0_OR_GREATER || NETCOREAPP3_1 || NETSTANDARD || XAMARINIOS || XAMARINMAC || XAMARINTVOS || XAMARINWATCHOS || NETFRAMEWORK)
namespace System.Runtime.CompilerServices
{
    /// <summary>Used to indicate to the compiler that the <c>.locals init</c> flag should not be set in method headers.</summary>
    [AttributeUsage(AttributeTargets.Module | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface | AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Event, Inherited = false)]
    internal sealed class SkipLocalsInitAttribute : Attribute { }
}
#endif
