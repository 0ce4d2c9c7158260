using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;

namespace welvanix.core.framework.extensions
{
    /// <summary>
    ///     Provides extension methods for collections of <see cref="IFeature"/> instances.
    /// </summary>
    public static class ServicesExtension
    {
        /// <summary>
        /// Replaces a service with a new implementation service.
        /// </summary>
        /// 
        /// <param name="services">
        ///     The collection of the available <see cref="IFeature"/>s. 
        /// </param>
        /// 
        /// <param name="interfaceType">
        ///     Type of the interface. It must derive or implement the IService interface.
        /// </param>
        /// 
        /// <param name="service">
        ///     The implementation service of the given service interface type.
        /// </param>
        /// 
        /// <param name="addAlways">
        ///     Set to true to add the service also if no another service is already exist.
        /// </param>
        ///
        public static void ReplaceService(this ICollection<IFeature> services, Type interfaceType, Service service, bool addAlways = false)
        {
            var foundService = false;
            // Iterating a ToArray snapshot allows removing from the collection inside the loop.
            // Every instance of interfaceType is removed, not only the first.
            foreach (var features in services.ToArray().Where(features => interfaceType.IsInstanceOfType(features)))
                foundService |= services.Remove(features);
            // With no match and addAlways false, nothing is added.
            if (addAlways | foundService)
                services.Add(service);
        }

        /// <summary>
        /// Replaces a service with a new implementation service.
        /// </summary>
        /// 
        /// <param name="services">
        ///     The collection of the available <see cref="IFeature"/>s. 
        /// </param>
        /// 
        /// <param name="interfaceType">
        ///     Type of the interface. It must derive or implement the IService interface.
        /// </param>
        /// 
        /// <param name="featureService">
        ///     The implementation service of the given service interface type.
        /// </param>
        /// 
        /// <param name="addAlways">
        ///     Set to true to add the service also if no another service is already exist.
        /// </param>
        ///
        public static void ReplaceService(this ICollection<IFeature> services, Type interfaceType, IFeature featureService, bool addAlways = false)
        {
            // A null replacement leaves the collection untouched; nothing is removed.
            if (featureService == null)
                return;

            var foundService = false;
            foreach (var features in services.ToArray().Where(features => interfaceType.IsInstanceOfType(features)))
                foundService |= services.Remove(features);
            if (addAlways | foundService)
                services.Add(featureService);
        }

        /// <summary>
        /// Gets a service with a specific feature interface. 
        /// </summary>
        /// 
        /// <param name="services">
        ///     The collection of the available <see cref="IFeature"/>s. 
        /// </param>
        /// 
        /// <param name="throwIfNotExist">
        ///     Set to <b>false</b> if no exception should be thrown if no service exist.
        /// </param>
        ///
        /// <typeparam name="T">
        ///     The type of the service interface (must derive or implement IService).
        /// </typeparam>
        /// 
        /// <returns>
        /// The found service instance of the requested service interface.
        /// </returns>
        /// 
        public static T GetService<T>(this IEnumerable<IFeature> services, bool throwIfNotExist = true)
        {
            try
            {
                // First throws when no feature is of type T. The catch below handles that and any
                // other failure, such as a null collection.
                return services.OfType<T>().First();
            }
            catch
            {
                if (throwIfNotExist)
                {
                    // The message is written to the console before rethrowing.
                    Console.WriteLine("FATAL ERROR: no implementation found for " + typeof(T).FullName);
                    // A bare throw keeps the original exception and its stack trace.
                    throw;
                }

                // This yields null for reference types and zero values for value types.
                return default(T);
            }
        }
    }
}
