using System.Collections.ObjectModel;
using System.Reactive;
using ReactiveUI;

namespace Bradano.RenreRix.App.Player.Markers
{
    /// <summary>
    /// The thumbnails of a marker's image references, with a tile for those that do not fit.
    /// </summary>
    public interface IReferencesPreviewViewModel
    {
        ObservableCollection<IReferencePreviewItemViewModel> Thumbnails { get; }
        bool HasOverflow { get; }
        IReferencePreviewOverflowViewModel OverflowItem { get; }
    }

    public interface IReferencePreviewItemViewModel
    {
        string Thumbnail { get; }
        ReactiveCommand<Unit, Unit> GoToReference { get; }
    }

    public interface IReferencePreviewOverflowViewModel
    {
        string RemainingItemsLabel { get; }
        string Thumbnail { get; }
        ReactiveCommand<Unit, Unit> ToggleShowReferences { get; }
    }
}
