using ReactiveUI;
using System;
using System.Collections.Generic;
using Bradano.Meps.RenreRix.Userdata.Playlists;
using Bradano.Meps.XPlat.Media.Models;
using Bradano.RenreRix.Forms.ImageLoading;

namespace Bradano.RenreRix.Forms.ViewModels.Player
{
    /// <summary>
    /// One playable item, whose collection holds its media markers.
    /// </summary>
    public interface IPlayerItemViewModel : ICollectionViewModel<IMediaMarkerViewModel>
    {
        public string Title { get; }
        public IMediaSource Source { get; }
        /// <summary>
        /// Alternative sources of the same media, keyed by an integer resolution value.
        /// </summary>
        public IReadOnlyDictionary<int, IMediaSource> SourceResolutions { get; }
        public TimeSpan Duration { get; }
    }
}
