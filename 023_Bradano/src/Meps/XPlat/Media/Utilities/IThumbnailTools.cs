using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Bradano.Meps.XPlat.Media.Utilities
{
    /// <summary>
    /// The thumbnail operations of <see cref="ThumbnailTools"/>, for a substitute set as its TestInstance.
    /// </summary>
    public interface IThumbnailTools
    {
        Task<Stream> CreateAsync(Models.VideoSource source, TimeSpan offset, int? width = default, int? height = default, int? compression = default);

        Task<IDictionary<T, Stream>> CreateAsync<T>(Models.VideoSource source, IDictionary<T, TimeSpan> offsets, int? width = default, int? height = default, int? compression = default);
    }
}
