/*
 * Selectable launch item with a title, an image through IImageLoadable and an icon path, each of
 * the two with its own visibility flag.
 */
using System.Reactive;
using ReactiveUI;
using Bradano.RenreRix.Forms.ImageLoading;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.ViewModels
{
    public interface ILaunchItemViewModel : IImageLoadable
    {
        string Title { get; }
        bool ImageIsVisible { get; }
        string IconPath { get; }
        bool IconIsVisible { get; }
        ReactiveCommand<Unit, Unit> SelectCommand { get; }
    }
}
