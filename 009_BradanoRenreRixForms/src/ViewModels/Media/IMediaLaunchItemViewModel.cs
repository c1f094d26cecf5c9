/*
 * A media launch item that can load an image and carries a MediaPage value as its PageType.
 */
using Bradano.RenreRix.Forms.ImageLoading;
using Bradano.RenreRix.Forms.ViewModels.Library;
using Bradano.Meps.RenreRix.Userdata;

namespace Bradano.RenreRix.Forms.ViewModels.Media
{
    public interface IMediaLaunchItemViewModel : ILaunchItemViewModel, IImageLoadable
    {
        MediaPage PageType { get; }
    }
}
