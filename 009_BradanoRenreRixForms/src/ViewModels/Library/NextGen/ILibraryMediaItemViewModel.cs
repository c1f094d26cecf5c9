/*
 * Library item for media, adding its key, an optional duration, its source and a play command.
 * ImportFile hands a handler a string-keyed stream factory and a string filter, and gets back the
 * brokered file state.
 */
using System;
using System.IO;
using System.Reactive;
using System.Threading.Tasks;
using ReactiveUI;
using Bradano.RenreRix.Forms.Interactions;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Core.IO;
using Bradano.Meps.XPlat.Core.FileBrokerage;
using Bradano.Meps.XPlat.Core.Gatekeeper;

namespace Bradano.RenreRix.Forms.ViewModels.Library.NextGen
{
    public interface ILibraryMediaItemViewModel : ILibraryItemViewModel
    {
        MediaKey MediaKey { get; }
        TimeSpan? Duration { get; }
        MediaSource Source { get; }
        Interaction<(Func<string, Task<Stream>> fileFactory, Func<string, bool> filter), BrokeredFileStatePayload> ImportFile { get; }
        ReactiveCommand<Unit, Unit> Play { get; }
    }
}
