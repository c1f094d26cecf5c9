/*
 * Chooses the library for storage-location lookups and preferences.
 */
namespace Bradano.RenreRix.Core.IO
{
    public enum MediaLibrary
    {
        Videos,
        Audio
    }
}
