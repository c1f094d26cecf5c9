/*
 * Lists three ways of choosing among setters: all, first or last matching.
 */
namespace Bradano.RenreRix.Forms.Behaviors
{
    public enum SetterSelectionMode
    {
        AllMatching,
        FirstMatching,
        LastMatching
    }
}
