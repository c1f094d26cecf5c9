/*
 * Coaching tip model that adds a button image source and a path.
 */
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.ViewModels.Coaching
{
    public interface ICoachingTipLottieViewModel : ICoachingTipViewModel
    {
        ImageSource ButtonImageSource { get; }
        string Path { get; }
    }
}
