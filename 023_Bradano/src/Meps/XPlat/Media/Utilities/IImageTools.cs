using System.IO;
using System.Threading.Tasks;

namespace Bradano.Meps.XPlat.Media.Utilities
{
    /// <summary>
    /// The image operations of <see cref="ImageTools"/>, for a substitute set as its TestInstance.
    /// </summary>
    public interface IImageTools
    {
        Task<CodecSupported> IsCodecSupportedAsync(ImageCodec codec);

        Task<Stream> ResizeAsync(Models.ImageSource source, int width, int height, int? compression = default, ImageCodec? outputCodec = default);

        Task<Stream> ResizeAsync(Stream stream, int width, int height, int? compression = default, ImageCodec? outputCodec = default);
    }
}
