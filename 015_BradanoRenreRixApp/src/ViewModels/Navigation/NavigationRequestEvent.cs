/*
 * A Prism pub-sub event whose payload is constrained to System.Type.
 */
using System;
using Prism.Events;

namespace Bradano.RenreRix.App.ViewModels.Navigation
{
  public class NavigationRequestEvent<T> : PubSubEvent<T> where T : Type
  {
  }
}
