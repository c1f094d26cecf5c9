using System.IO;
using System.Reactive;
using System.Threading.Tasks;
using ReactiveUI;
using Bradano.RenreRix.App.Interaction;

namespace Bradano.RenreRix.App.Library
{
    /// <summary>
    /// Checks a picked file's name and creates the file it is copied into.
    /// </summary>
    public interface IImportDestinationProvider
    {
        IMediaImport DestinationFile { get; }
        Task<Stream> CreateDestinationFile(string filename);
        bool ValidateFilename(string filename);
    }

    /// <summary>
    /// A file copied in by an import.
    /// </summary>
    public interface IMediaImport
    {
        string Path { get; }
        Task<Stream> Open();
    }

    /// <summary>
    /// A media item that can be filled from a file the user picks.
    /// </summary>
    public interface IImportableMediaItem
    {
        Interaction<IImportDestinationProvider, MediaImportResult> ImportFile { get; }
        Interaction<InformDialog, Unit> Inform { get; }
        ReactiveCommand<Unit, bool> ImportMedia { get; }
    }

    public enum MediaImportResult
    {
        Success,
        Cancelled,
    }
}
