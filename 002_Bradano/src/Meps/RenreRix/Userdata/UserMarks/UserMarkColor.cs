/*
 * Six mark colours numbered 1 to 6; zero names no colour.
 */
namespace Bradano.Meps.RenreRix.Userdata.UserMarks
{
    public enum UserMarkColor
    {
        Yellow = 1,
        Green,
        Blue,
        Pink,
        Orange,
        Purple,
    }
}
