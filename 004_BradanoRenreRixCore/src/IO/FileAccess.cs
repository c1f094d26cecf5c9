/*
 * Mode passed to IFile.OpenAsync: Read or ReadAndWrite.
 */
namespace Bradano.RenreRix.Core.IO
{
    public enum FileAccess
    {
        Read,
        ReadAndWrite
    }
}
