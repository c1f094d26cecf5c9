/*
 * Describes a set of imported files held in a SourceCache keyed by string. It adds aggregate
 * progress, counts of failed and succeeded files, a completion flag, a Cancel command and a
 * cancellation token.
 */
using DynamicData;
using System.Threading;
using ReactiveUI;

namespace Bradano.Meps.XPlat.Core.FileBrokerage.Internal
{
    internal interface IImportedFilesViewModel
    {
        SourceCache<IImportedFileViewModel, string> ImportedFiles { get; }

        double OverallProgress { get; }

        int NumFailed { get; }

        int NumCompletedSuccessfully { get; }

        bool Completed { get; }

        ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> Cancel { get; }

        CancellationToken CancellationToken { get; }
    }
}
