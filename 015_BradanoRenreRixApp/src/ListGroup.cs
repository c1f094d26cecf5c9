/*
 * An observable collection that also serves as a titled list group and exposes itself as its own
 * child items.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Bradano.RenreRix.App
{
    public class ListGroup<T> : ObservableCollection<T>, IListGroup<T>
    {
        public ListGroup(IEnumerable<T> collection) : base(collection)
        {
            // ChildItems is the collection itself, so items added later appear through it.
            ChildItems = this;
        }

        public ListGroup(string title, IEnumerable<T> collection) : this(collection)
        {
            Title = title;
        }

        public IEnumerable<T> ChildItems
        {
            get;
        }
        public string Title
        {
            get;
            set;
        }

        public override string ToString()
        {
            return string.Empty;
        }
    }
}
