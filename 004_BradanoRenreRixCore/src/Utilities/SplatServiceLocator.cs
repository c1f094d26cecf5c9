/*
 * Adapts a Splat resolver to CommonServiceLocator by overriding the two lookups that
 * ServiceLocatorImplBase calls. The base class wraps exceptions raised here as
 * ActivationException.
 */
using System;
using System.Collections.Generic;
using CommonServiceLocator;
using Splat;

namespace Bradano.RenreRix.Core.Utilities
{
    /// <summary>
    /// CommonServiceLocator over a Splat resolver; asking for a type nothing registered throws
    /// ActivationException.
    /// </summary>
    public sealed class SplatServiceLocator : ServiceLocatorImplBase
    {
        private readonly IReadonlyDependencyResolver _resolver;

        public SplatServiceLocator(IReadonlyDependencyResolver resolver)
        {
            _resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
        }

        protected override object DoGetInstance(Type serviceType, string key)
        {
            // A null from the resolver becomes an exception here rather than a null result.
            return _resolver.GetService(serviceType, key)
                ?? throw new InvalidOperationException($"No {serviceType.FullName} is registered");
        }

        protected override IEnumerable<object> DoGetAllInstances(Type serviceType)
        {
            // Returned as the resolver gives it, without a check for an empty result.
            return _resolver.GetServices(serviceType);
        }
    }
}
