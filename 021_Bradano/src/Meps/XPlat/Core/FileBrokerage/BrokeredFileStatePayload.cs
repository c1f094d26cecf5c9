namespace Bradano.Meps.XPlat.Core.FileBrokerage
{
    /// <summary>
    /// One state of a brokered file: its name, how far its copy has come (0 to 1) and, for a failed
    /// file, why.
    /// </summary>
    public sealed class BrokeredFileStatePayload
    {
        public BrokeredFileStatePayload(BrokeredFileState brokeredFileState, string filename, double copyProgress = 0, string failureReason = null)
        {
            BrokeredFileState = brokeredFileState;
            Filename = filename;
            CopyProgress = copyProgress;
            FailureReason = failureReason;
        }

        public BrokeredFileState BrokeredFileState { get; }

        public string Filename { get; }

        public double CopyProgress { get; }

        public string FailureReason { get; }
    }
}
