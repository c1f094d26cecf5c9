/*
 * Lets a trigger be applied to an imported file by name, with an optional copy progress and
 * failure reason. Each call returns an observable of the resulting state payloads.
 */
using System;

namespace Bradano.Meps.XPlat.Core.FileBrokerage.Internal
{
    internal interface IImportedFileViewModel : IBrokeredFileViewModel
    {
        IObservable<BrokeredFileStatePayload> UpdateAsync(BrokeredFileStateTrigger trigger, string filename, double copyProgress = 0, string? failureReason = null);
    }
}
