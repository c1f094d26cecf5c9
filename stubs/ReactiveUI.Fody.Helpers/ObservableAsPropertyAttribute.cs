// Stand-in for ReactiveUI.Fody.Helpers' [ObservableAsProperty] attribute, written from this app's callers.
using System;

namespace ReactiveUI.Fody.Helpers
{
    /// <summary>
    /// Marks a read-only property whose getter the ReactiveUI weaver (stubs/ReactiveUI.Fody)
    /// rewrites to read the ObservableAsPropertyHelper that ToPropertyEx stores.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ObservableAsPropertyAttribute : Attribute
    {
    }
}
