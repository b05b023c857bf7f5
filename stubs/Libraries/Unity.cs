// Stand-in for Microsoft.Practices.Unity (the dependency-injection container, not the game engine),
// which no registry here serves under this name: a container of registered instances with the
// extension and service locator hooks that the execution tool uses.
using System;
using System.Collections.Generic;
using Microsoft.Practices.ServiceLocation;

namespace Microsoft.Practices.Unity
{
    public interface IUnityContainer
    {
        IUnityContainer AddNewExtension<TExtension>() where TExtension : UnityContainerExtension, new();

        IUnityContainer RegisterInstance(Type type, object instance);

        object Resolve(Type type);
    }

    public abstract class UnityContainerExtension
    {
        protected IUnityContainer Container { get; private set; }

        internal void InitializeExtension(IUnityContainer container)
        {
            this.Container = container;
            this.Initialize();
        }

        protected abstract void Initialize();
    }

    public class UnityContainer : IUnityContainer
    {
        private readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();

        public IUnityContainer AddNewExtension<TExtension>() where TExtension : UnityContainerExtension, new()
        {
            new TExtension().InitializeExtension(this);
            return this;
        }

        public IUnityContainer RegisterInstance(Type type, object instance)
        {
            lock (this.instances)
            {
                this.instances[type] = instance;
            }

            return this;
        }

        public object Resolve(Type type)
        {
            lock (this.instances)
            {
                object instance;
                if (!this.instances.TryGetValue(type, out instance))
                {
                    throw new InvalidOperationException(string.Format("No instance of [{0}] is registered.", type));
                }

                return instance;
            }
        }
    }

    public class UnityServiceLocator : IServiceLocator
    {
        private readonly IUnityContainer container;

        public UnityServiceLocator(IUnityContainer container)
        {
            this.container = container;
        }

        public TService GetInstance<TService>()
        {
            return (TService)this.container.Resolve(typeof(TService));
        }
    }
}
