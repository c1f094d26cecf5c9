/*
 * Contract for a note tag: an observable label and reorderable notes, a rename that reports a
 * RenameResult, and deletion.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Bradano.Meps.RenreRix.Userdata.Operations;

namespace Bradano.Meps.RenreRix.Userdata.Notes
{
    public interface ITag
    {
        IObservable<string> Label { get; }
        IObservable<IReadOnlyList<IUserOrderable<INote>>> Notes { get; }
        Task<RenameResult> RenameAsync(string newLabel);
        Task DeleteAsync();
    }
}
