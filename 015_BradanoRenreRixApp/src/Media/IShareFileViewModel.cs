using System.Reactive;
using ReactiveUI;

namespace Bradano.RenreRix.App.Media
{
    /// <summary>
    /// A file the view offers to the platform share sheet; NotifyComplete is run once it is done.
    /// </summary>
    public interface IShareFileViewModel
    {
        string Title { get; }
        string FilePath { get; }
        ReactiveCommand<Unit, Unit> NotifyComplete { get; }
    }
}
