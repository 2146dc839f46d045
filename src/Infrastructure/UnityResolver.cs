/*
 * Adapts a Unity container to Web API's dependency resolver. Types Unity cannot resolve give null
 * or an empty list, which lets Web API fall back to its own defaults, and each request scope gets
 * its own child container.
 */
using System;
using System.Collections.Generic;
using System.Web.Http.Dependencies;
using Unity;
using Unity.Resolution;

namespace NationalInstruments.LicenseService.WebApi.Infrastructure
{
    public class UnityResolver : IDependencyResolver
    {
        private bool _disposed;
        private IUnityContainer _container;

        public UnityResolver(IUnityContainer container)
        {
            _container = container ?? throw new ArgumentNullException(nameof(container));
        }

        public object GetService(Type serviceType)
        {
            try
            {
                return _container.Resolve(serviceType);
            }
            catch (ResolutionFailedException)
            {
                return null;
            }
        }

        public IEnumerable<object> GetServices(Type serviceType)
        {
            try
            {
                return _container.ResolveAll(serviceType);
            }
            catch (ResolutionFailedException)
            {
                return new List<object>();
            }
        }

        public IDependencyScope BeginScope()
        {
            // The child container resolves the parent's registrations; disposing this scope
            // disposes only the child.
            return new UnityResolver(_container.CreateChildContainer());
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }
            if (disposing)
            {
                // Disposes the container this resolver was given, so disposing the root resolver
                // disposes the root container.
                _container.Dispose();
            }
            _disposed = true;
        }
    }
}
