/*
 * Describes a view model for an operation on several files: UI options and texts, list items,
 * count, progress, and success and failure messages. Observables report the completed payload list
 * and failure strings. SetFiles supplies the picked-file view models the operation shows.
 */
using System;
using System.Collections.Generic;

namespace Bradano.Meps.XPlat.Core.FileBrokerage.Internal
{
    internal interface IMultipleBrokeredFilesOperationViewModel
    {
        FileBrokerUIOptions UIOptions { get; }

        string DoneText { get; }

        string TitleText { get; }

        IReadOnlyList<BrokeredFileListItemViewModel> Files { get; }

        IObservable<IReadOnlyList<BrokeredFileStatePayload>> Completed { get; }

        IObservable<string> Failure { get; }

        int Count { get; }

        double Progress { get; }

        string SuccessStateMessage { get; }

        string FailureStateMessage { get; }

        void SetFiles(IReadOnlyList<IPickedFileViewModel> fileViewModels);
    }
}
