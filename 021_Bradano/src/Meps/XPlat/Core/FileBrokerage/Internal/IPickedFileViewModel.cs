using System;
using System.IO;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace Bradano.Meps.XPlat.Core.FileBrokerage.Internal
{
    /// <summary>
    /// A file picked by the user and then copied into the app.
    /// </summary>
    internal interface IPickedFileViewModel : IBrokeredFileViewModel
    {
        /// <summary>
        /// Given the filename, opens the stream the picked file is copied into.
        /// </summary>
        Func<string, Task<Stream>> CreateDestinationFileAsync { get; set; }

        /// <summary>
        /// Sets a callback for evaluating whether or not to proceed after getting the filename.
        /// </summary>
        Func<string, bool> ValidateFilename { get; set; }

        IObservable<BrokeredFileStatePayload> Notifications { get; }

        /// <summary>
        /// filename may be left null for triggers that do not set a name.
        /// </summary>
        IObservable<BrokeredFileStatePayload> UpdateAsync(BrokeredFileStateTrigger trigger, string filename = null, double copyProgress = 0);
    }
}
