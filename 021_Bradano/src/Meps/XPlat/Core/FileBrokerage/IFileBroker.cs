/*
 * Declares how files move in and out of the app. Received payloads pass through a validator and an
 * installer. A single file can be offered by Uri. One or more files can be picked, limited by a
 * FileTypeFilter, and copied into streams that createDestinationFile opens for each filename, with
 * validateFilename optionally screening names first. Pick methods return observables of state
 * payloads rather than a single result. The TAnchorView overloads repeat each operation with an
 * anchor view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Bradano.Meps.XPlat.Core.FileBrokerage
{
    /// <summary>
    /// An abstraction for accessing files on different native operating systems and UI frameworks through a unified interface.
    /// </summary>
    public interface IFileBroker
    {
        FileBrokerUIOptions UIOptions { get; }

        Task ReceiveFilesAsync<TFilesPayload>(TFilesPayload payload, IImportedFileValidator importedFileValidator, IImportedFileInstaller importedFileInstaller);

        Task OfferFileAsync(Uri sourceFile);

        Task OfferFileAsync<TAnchorView>(Uri sourceFile);

        IObservable<IReadOnlyList<BrokeredFileStatePayload>> PickMultipleFilesAsync(FileTypeFilter fileTypeFilter, Func<string, Task<Stream>> createDestinationFile, Func<string, bool>? validateFilename = null);

        IObservable<IReadOnlyList<BrokeredFileStatePayload>> PickMultipleFilesAsync<TAnchorView>(TAnchorView anchorView, FileTypeFilter fileTypeFilter, Func<string, Task<Stream>> createDestinationFile, Func<string, bool>?  validateFilename = null);

        IObservable<BrokeredFileStatePayload> PickSingleFileAsync(FileTypeFilter fileTypeFilter, Func<string, Task<Stream>> createDestinationFile, Func<string, bool>? validateFilename = null);

        IObservable<BrokeredFileStatePayload> PickSingleFileAsync<TAnchorView>(TAnchorView anchorView, FileTypeFilter fileTypeFilter, Func<string, Task<Stream>> createDestinationFile, Func<string, bool>? validateFilename = null);
    }
}
