/*
 * Contract for a coloured user mark: observable colour and attached notes, note creation,
 * recolouring and deletion.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Bradano.Meps.RenreRix.Userdata.Notes;

namespace Bradano.Meps.RenreRix.Userdata.UserMarks
{
    public interface IUserMark
    {
        IObservable<UserMarkColor> Color { get; }
        IObservable<IEnumerable<INote>> Notes { get; }

        ICreateNoteController CreateNoteAsync();
        Task UpdateColorAsync(UserMarkColor color);
        Task DeleteAsync();
    }
}
