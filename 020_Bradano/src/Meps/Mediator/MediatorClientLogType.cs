namespace Bradano.Meps.Mediator
{
    public enum MediatorClientLogType
    {
        /// <summary>
        /// Local data could not be read.
        /// </summary>
        DataFileCorrupt
    }
}
