/*
 * Declares the three named states that an application value can take.
 */
namespace Bradano.RenreRix.Forms
{
    public enum AppState
    {
        NotInitialized,
        Initialized,
        Onboarded,
    }
}
