/*
 * Holds the title and file path of a file to share, either of which may be null, plus a command
 * that only signals completion.
 */
using System.Reactive;
using ReactiveUI;
using Bradano.RenreRix.App.Media;

namespace Bradano.RenreRix.App.ViewModels.Media
{
  public sealed class ShareFileViewModel : IShareFileViewModel
  {
    /// <summary>
    /// Executing the command does nothing but emit Unit.Default to its subscribers.
    /// </summary>
    public ReactiveCommand<Unit, Unit> NotifyComplete { get; } = ReactiveCommand.Create<Unit>(() => Unit.Default);

    public ShareFileViewModel(string? title, string? filePath)
    {
      Title = title;
      FilePath = filePath;
    }

    public string? Title { get; }

    public string? FilePath { get; }
  }
}
