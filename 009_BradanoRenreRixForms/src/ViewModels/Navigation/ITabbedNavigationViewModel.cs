using System;
using System.Collections.ObjectModel;

namespace Bradano.RenreRix.Forms.ViewModels.Navigation
{
    /// <summary>
    /// The tabs of the main navigation and the selected one; SelectedTabChangedProgrammatically
    /// tells the tab bar about selections made by navigation requests.
    /// </summary>
    public interface ITabbedNavigationViewModel
    {
        ObservableCollection<ITabItemViewModel> ChildViewModels { get; }
        ITabItemViewModel SelectedChild { get; set; }
        int CurrentPosition { get; set; }
        IObservable<ITabItemViewModel> SelectedTabChangedProgrammatically { get; }
    }
}
