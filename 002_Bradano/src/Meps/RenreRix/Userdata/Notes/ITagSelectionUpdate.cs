/*
 * Tag-editing contract: AvailableTags entries offer Attach and AttachedTags entries offer Detach,
 * both as observable lists, and ApplyAsync is the asynchronous step that completes the edit.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Bradano.Meps.RenreRix.Userdata.Notes
{
    public interface IAttachedTag
    {
        ITag Tag { get; }
        void Detach();
    }

    public interface IAvailableTag
    {
        ITag Tag { get; }
        void Attach();
    }

    public interface ITagSelectionUpdate
    {
        IObservable<IEnumerable<IAvailableTag>> AvailableTags { get; }
        IObservable<IEnumerable<IAttachedTag>> AttachedTags { get; }
        Task ApplyAsync();
    }
}
