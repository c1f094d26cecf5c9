/*
 * Describes a launch tile with title, icon and background image, a flag for right-to-left language
 * layout, and a command run on selection.
 */
using Bradano.RenreRix.App.ViewModels.Library;
using ReactiveUI;
using System.Reactive;

namespace Bradano.RenreRix.App.ViewModels
{
    public interface ILaunchItemViewModel
    {
        string Title { get; }
        bool LanguageIsRtl { get; }
        string Icon { get; }
        string BackgroundImage { get; }
        ReactiveCommand<Unit, Unit> SelectCommand { get; }
    }
}
