/*
 * Contract for note storage: observable queryable notes and tags, tag creation, and starting a new
 * note.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Bradano.Meps.RenreRix.Userdata.Notes
{
    public interface INotesManager
    {
        IObservable<IQueryable<INote>> Notes { get; }
        IObservable<IQueryable<ITag>> Tags { get; }

        Task<ITag> CreateTagAsync(string label);

        ICreateNoteController CreateNote();
    }
}
