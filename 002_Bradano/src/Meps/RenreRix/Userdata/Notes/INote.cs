/*
 * Contract for a stored note: title, content, tags and modification time are observable, with
 * asynchronous updates, tag editing through a selection update, and deletion.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Bradano.Meps.RenreRix.Userdata.Locations;

namespace Bradano.Meps.RenreRix.Userdata.Notes
{
    public interface INote
    {
        IObservable<string> Title { get; }
        IObservable<string> Content { get; }
        IObservable<IEnumerable<ITag>> Tags { get; }
        IObservable<DateTimeOffset> LastModified { get; }
        ITagSelectionUpdate UpdateTags();
        Task UpdateTitle(string title);
        Task UpdateContent(string content);
        Task DeleteAsync();
    }
}
