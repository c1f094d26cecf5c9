using System.Collections;
using System.Collections.Generic;

namespace Bradano.RenreRix.App
{
    /// <summary>
    /// List with a title, used as a grouped section.
    /// </summary>
    public interface IListGroup : IList
    {
        string Title { get; }
    }

    /// <summary>
    /// Titled group whose items are typed.
    /// </summary>
    public interface IListGroup<T> : IListGroup, IReadOnlyList<T>
    {
        IEnumerable<T> ChildItems { get; }
    }
}
