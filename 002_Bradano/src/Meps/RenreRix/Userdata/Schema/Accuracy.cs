/*
 * Internal two-value marker, accurate or needing verification, numbered from 1.
 */
namespace Bradano.Meps.RenreRix.Userdata.Schema
{
    internal enum Accuracy
    {
        Accurate = 1,
        NeedsVerification = 2
    }
}
