// Stand-in for Android.Runtime (Mono.Android): binding attributes the app's code carries.
using System;

namespace Android.Runtime
{
    /// <summary>Who owns a peer handle handed to a wrapper's constructor; the stand-in has no handles to own.</summary>
    public enum JniHandleOwnership
    {
        DoNotTransfer = 0,
        TransferLocalRef = 1,
        TransferGlobalRef = 2
    }

    /// <summary>Marks an int parameter bound from a Java enum; no effect here.</summary>
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }
}
