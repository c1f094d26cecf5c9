namespace Bradano.Meps.RenreRix.Userdata.Schema
{
    /// <summary>
    /// The user_version numbers of the user data schema; migration v(N)_to_v(N+1) moves from
    /// VersionN to the next.
    /// </summary>
    internal static class UserdataSchemaVersion
    {
        internal const int Version1 = 1;
        internal const int Version2 = 2;
        internal const int Version3 = 3;
        internal const int Version4 = 4;
        internal const int Version5 = 5;
        internal const int Version6 = 6;
        internal const int Version7 = 7;
        internal const int Version8 = 8;
        internal const int Version9 = 9;
        internal const int Version10 = 10;
        internal const int Version11 = 11;
    }
}
