/*
 * Adds a button image source and a path to the basic coaching tip contract.
 */
using ReactiveUI;
using System.Reactive;

namespace Bradano.RenreRix.App.ViewModels.Coaching
{
    public interface ICoachingTipLottieViewModel : ICoachingTipViewModel
    {
        string ButtonImageSource { get; }
        string Path { get; }
    }
}
