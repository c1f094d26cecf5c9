// Stand-in for ReactiveUI.Fody.Helpers' [Reactive] attribute, written from this app's callers.
using System;

namespace ReactiveUI.Fody.Helpers
{
    /// <summary>
    /// Marks an auto-property whose setter the ReactiveUI weaver (stubs/ReactiveUI.Fody) rewrites
    /// to raise ReactiveUI's change notifications when the value changes.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ReactiveAttribute : Attribute
    {
    }
}
