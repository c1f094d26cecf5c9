namespace Bradano.Meps.XPlat.Media.Services
{
    /// <summary>
    /// Keeps the screen on while media plays.
    /// </summary>
    public interface IPowerService
    {
        bool ScreenLockIsPrevented { get; }

        void DisableAutoScreenLock();

        void EnableAutoScreenLock();
    }
}
