using System.Drawing;

namespace Bradano.Meps.XPlat.Core.FileBrokerage
{
    /// <summary>
    /// The texts and colour the broker's screens show; the app sets them from its resources.
    /// </summary>
    public sealed class FileBrokerUIOptions
    {
        public string CancelText { get; set; }

        public string DoneText { get; set; }

        public string OkText { get; set; }

        public string FilePickerTitle { get; set; }

        public string ImportedFilesInitialTitle { get; set; }

        public string ImportedFilesCompletedTitle { get; set; }

        public string InstallationFailedTitle { get; set; }

        public string InstallationFailedMessage { get; set; }

        public string PickedFilenameInvalidatedTitle { get; set; }

        public string PickedFilenameInvalidatedMessage { get; set; }

        public Color HighlightColor { get; set; }
    }
}
