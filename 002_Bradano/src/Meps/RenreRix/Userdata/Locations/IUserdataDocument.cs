/*
 * Contract for per-document user data: observable marks keyed by range, observable notes grouped
 * by an optional block id, note creation, and adding a coloured mark.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Bradano.Meps.RenreRix.Userdata.Notes;
using Bradano.Meps.RenreRix.Userdata.UserMarks;

namespace Bradano.Meps.RenreRix.Userdata.Locations
{
    public interface IUserdataDocument
    {
        IObservable<IDictionary<UserMarkRange, IUserMark>> UserMarks { get; }
        IObservable<IDictionary<uint?, IEnumerable<INote>>> Notes { get; }
        ICreateNoteController CreateNoteAsync(uint? block);
        Task<IUserMark> AddMark(UserMarkColor color, UserMarkRange range);
    }
}
