/*
 * Named lifecycle states a brokered file's payload can report.
 */
namespace Bradano.Meps.XPlat.Core.FileBrokerage
{
    public enum BrokeredFileState
    {
        Pending,
        Cancelled,
        Invalidated,
        CopyingFile,
        CompletedSuccessfully,
        Failed
    }
}
