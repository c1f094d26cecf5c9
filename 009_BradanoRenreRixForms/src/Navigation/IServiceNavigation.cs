using System;

namespace Bradano.RenreRix.Forms.Navigation
{
    /// <summary>
    /// The navigation state of the selected tab, for services that push pages.
    /// </summary>
    public interface IServiceNavigation
    {
        IObservable<NavigationState> CurrentNavigation { get; }
    }
}
