using ReactiveUI;
using System.Reactive;
using Bradano.RenreRix.Forms.ViewModels.Library;
using Bradano.RenreRix.Forms.ViewModels.Library.NextGen;

namespace Bradano.RenreRix.Forms.ViewModels.Publications
{
    /// <summary>
    /// One section of a publication's contents, shown as a list or a grid.
    /// </summary>
    public interface IPubSectionViewModel : ICollectionViewModel<IListGroup>
    {
        string SectionTitle { get; }
        PubSectionType SectionType { get; }
        public bool IsSelected { get; set; }

        /// <summary>
        /// Yields whether the section became selected.
        /// </summary>
        ReactiveCommand<Unit, bool> SelectSectionCommand { get; }
        /// <summary>
        /// Items of all groups in this section as one sequence.
        /// </summary>
        public System.Collections.Generic.IEnumerable<ILibraryMediaItemViewModel> FlatChildViewModels { get; }
    }
}
