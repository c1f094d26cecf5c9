/*
 * Builder for a new note: set the title, content and tags, then apply.
 */
using System.Threading.Tasks;

namespace Bradano.Meps.RenreRix.Userdata.Notes
{
    public interface ICreateNoteController
    {
        string Title { get; set; }
        string Content { get; set; }
        ITagSelectionUpdate TagSelection { get; }
        Task<INote> ApplyAsync();
    }
}
