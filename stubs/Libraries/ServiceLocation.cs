// Stand-in for Microsoft.Practices.ServiceLocation (the common service locator), which no registry
// here serves: only the members that the execution tool calls.
using System;

namespace Microsoft.Practices.ServiceLocation
{
    public interface IServiceLocator
    {
        TService GetInstance<TService>();
    }

    public static class ServiceLocator
    {
        private static Func<IServiceLocator> currentProvider;

        public static IServiceLocator Current
        {
            get
            {
                if (currentProvider == null)
                {
                    throw new InvalidOperationException("ServiceLocator.SetLocatorProvider must be called first.");
                }

                return currentProvider();
            }
        }

        public static void SetLocatorProvider(Func<IServiceLocator> newProvider)
        {
            currentProvider = newProvider;
        }
    }
}
