/*
 * Keeps one connector per technology id and passes connectors to the service manager so they join
 * the service lifecycle. RegisterTechnologyConnector stores a connector and registers it at once,
 * while Initialize registers every stored connector again together with its ResourceConnector and
 * AccessRightConnector. registerService forwards only objects that are Service instances, so null
 * sub-connectors and plain interface implementations are skipped without error.
 */
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;
using welvanix.technologies.core.interfaces.connector;
using System.Collections.Generic;
using System.Linq;

namespace welvanix.technologies.core.services
{
    /// <summary>
    /// Defines a service to manage the technology connector registry.
    /// </summary>
    /// <seealso cref="Service" />
    /// <seealso cref="IFeature" />
    public sealed class TechnologyConnectorRegistryService : Service, ITechnologyConnectorRegistry, IFeature
    {
        #region Fields
        /// <summary>
        /// Contains the technology connectors.
        /// </summary>
        private readonly Dictionary<int, ITechnologyConnector> technologyConnectors = new Dictionary<int, ITechnologyConnector>();
        #endregion

        #region Methods
        /// <inheritdoc/>
        public void RegisterTechnologyConnector(int technologyId, ITechnologyConnector technologyConnector)
        {
            // The indexer assignment replaces any connector already stored under the same id, so
            // with duplicate ids the last registration wins.
            this.technologyConnectors[technologyId] = technologyConnector;
            this.registerService(technologyConnector);
        }

        /// <inheritdoc/>
        public int[] GetTechnologyIds()
        {
            // Returns a new array, so callers can change it without touching the registry.
            return this.technologyConnectors.Keys.ToArray();
        }

        /// <inheritdoc/>
        public ITechnologyConnector GetTechnologyConnector(int technologyId)
        {            
            // Yields null for an unknown id instead of throwing, so callers must check the result.
            return this.technologyConnectors.TryGetValue(technologyId, out var technologyConnector) ? technologyConnector : null;
        }

        /// <inheritdoc/>
        protected override void Initialize()
        {
            base.Initialize();
            foreach (var connector in this.technologyConnectors.Values)
            {
                this.registerService(connector);
                this.registerService(connector.ResourceConnector);                
                this.registerService(connector.AccessRightConnector);
            }
        }

        /// <summary>
        /// Registers the service.
        /// </summary>
        /// <param name="connectorObject">The connector object.</param>
        private void registerService(object connectorObject)
        {            
            // The type pattern fails for null, so a missing sub-connector is ignored here.
            if (connectorObject is Service service)
            {
                this.ServiceManager.RegisterService<Service>(service, true);
            }
        }
        #endregion
    }
}
