/*
 * Outcome of a rename: success, an invalid name, or a taken name.
 */
namespace Bradano.Meps.RenreRix.Userdata.Operations
{
    public enum RenameResult
    {
        Success = 0,
        InvalidName,
        NameTaken,
    }
}
