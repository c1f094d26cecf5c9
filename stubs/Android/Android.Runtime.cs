// Stand-in for Android.Runtime (Mono.Android): binding attributes the app's code carries.
using System;

namespace Android.Runtime
{
    /// <summary>Marks an int parameter bound from a Java enum; no effect here.</summary>
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }
}
