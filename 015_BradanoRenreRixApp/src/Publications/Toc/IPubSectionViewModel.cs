/*
 * One section of a publication's table of contents, whose SectionType tells list from grid. List
 * content comes as groups of document media items. SelectSectionCommand returns a bool.
 */
using ReactiveUI;
using System.Collections.ObjectModel;
using System.Reactive;
using Bradano.RenreRix.App.Media;

namespace Bradano.RenreRix.App.Publications.Toc
{
    public interface IPubSectionViewModel : ICollectionViewModel<IListGroup<IDocumentMediaItemViewModel>>
    {
        string SectionTitle { get; }
        PubSectionType SectionType { get; }
        public bool IsSelected { get; set; }
        /// <summary>
        /// The items of a grid section.
        /// </summary>
        ObservableCollection<IMediaItemViewModel> GridItemViewModels { get; }

        ReactiveCommand<Unit, bool> SelectSectionCommand { get; }
    }
}
