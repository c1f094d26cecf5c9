using System.Collections;

namespace Bradano.RenreRix.Forms.ViewModels
{
    /// <summary>
    /// List with a title, used as a grouped section.
    /// </summary>
    public interface IListGroup : IList
    {
        string Title { get; }
    }
}
