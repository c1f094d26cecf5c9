/*
 * Triggers passed to the view models' UpdateAsync methods to move a file between states.
 */
namespace Bradano.Meps.XPlat.Core.FileBrokerage.Internal
{
    internal enum BrokeredFileStateTrigger
    {
        Cancel,
        Invalidate,
        ReportCopyProgress,
        CompleteSuccessfully,
        Fail,
        SetFilename
    }
}
