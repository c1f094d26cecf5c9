/*
 * An immutable pair of integer positions; the constructor stores Start and End without checking
 * their order.
 */
namespace Bradano.RenreRix.App.Navigation
{
    public struct LinkRange
    {
        public LinkRange(int start, int end)
        {
            Start = start;
            End = end;
        }

        public int Start { get; }
        public int End { get; }
    }
}
