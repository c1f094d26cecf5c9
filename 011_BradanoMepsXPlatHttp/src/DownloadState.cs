/*
 * Stages a download passes through, as reported in download progress.
 */
namespace Bradano.Meps.XPlat.Http
{
    public enum DownloadState
    {
        Queued,
        Downloading,
        Completed,
        Canceled,
        ErrorEncountered
    }
}
