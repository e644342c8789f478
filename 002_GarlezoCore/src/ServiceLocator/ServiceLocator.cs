using System;
using System.Collections.Generic;

namespace Garlezo.Core.ServiceLocator
{
    /// <summary>
    /// Holds the services a caller hands to the library, one per type: an IDelphiDecrypter, a
    /// ConnectionManager, a machine fingerprint.
    /// </summary>
    public static class ServiceLocator
    {
        private static readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        /// <summary>
        /// Registers the service for T, replacing any earlier one; null removes it.
        /// </summary>
        public static void RegisterService<T>(T service) where T : class
        {
            lock (services)
            {
                services.Remove(typeof(T));
                if (service != null)
                {
                    services.Add(typeof(T), service);
                }
            }
        }

        /// <summary>
        /// The service registered for T, or null when nothing is.
        /// </summary>
        public static T ResolveService<T>() where T : class
        {
            lock (services)
            {
                object service;
                return services.TryGetValue(typeof(T), out service) ? (T)service : null;
            }
        }
    }
}
