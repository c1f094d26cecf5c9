/*
 * Contract for posting sideloaded files by their source and draining the buffered share-sourced
 * media files.
 */
using System.Collections.Generic;
using Bradano.Meps.XPlat.IO;

namespace Bradano.RenreRix.Services.Core
{
    public interface ISideloadAggregatorService
    {
        List<IFile> GetAvailableShareFiles();
        void Post(IList<IFile> files, SideloadSource source);
    }
}
