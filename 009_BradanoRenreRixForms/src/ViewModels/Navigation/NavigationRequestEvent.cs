/*
 * A Prism pub/sub event whose payload must be a Type. Publishers pass the view-model interface
 * type to navigate to.
 */
using System;
using Prism.Events;

namespace Bradano.RenreRix.Forms.ViewModels.Navigation
{
    public class NavigationRequestEvent<T> : PubSubEvent<T> where T : Type
    {
        public NavigationRequestEvent()
        {
        }
    }
}
