/*
 * Base for a technology's connector service: during Register it adds itself to the injected
 * registry under the subclass's TechnologyId. Subclasses supply that id and fill the sub-connector
 * properties. The registry is injected at RunLevel.Register, so it is available when Register
 * runs, while applicationConfiguration arrives at RunLevel.Load.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;
using welvanix.technologies.core.interfaces.connector;

namespace welvanix.technologies.core.services
{
    public abstract class TechnologyConnectorService : Service, ITechnologyConnector
    {
        #region Dependencies
        /// <summary>
        /// Gets or sets the technology connector registry.
        /// </summary>
        [InjectedService(RunLevel.Register)]
        private ITechnologyConnectorRegistry technologyConnectorRegistry;

        /// <summary>
        /// Gets or sets the application configuration.
        /// </summary>
        /// <value>
        /// The application configuration.
        /// </value>
        [InjectedService(RunLevel.Load)]
        protected IApplicationConfiguration applicationConfiguration;
        #endregion

        #region Properties
        /// <summary>
        /// Gets the technology id.
        /// </summary>
        /// <value>
        /// The technology id.
        /// </value>
        protected abstract int TechnologyId { get; }
        #endregion

        #region Methods
        /// <inheritdoc/>
        protected override void Register()
        {
            base.Register();
            // base.Register runs first, then the registration. The registry stores connectors by
            // id with overwrite, so two subclasses returning the same TechnologyId leave only the
            // later one. The registry reads ResourceConnector and AccessRightConnector in its own
            // Initialize, so values set after that point are not registered there.
            this.technologyConnectorRegistry.RegisterTechnologyConnector(this.TechnologyId, this);
        }
        #endregion

        #region Technology-specific services
        /// <inheritdoc/>
        public ITechnologyConfigurationConnector ConfigurationConnector { get; protected set; }

        /// <inheritdoc/>
        public ITechnologyResourceConnector ResourceConnector { get; protected set; }

        /// <inheritdoc/>
        public ITechnologyAccountConnector AccountConnector { get; protected set; }

        /// <inheritdoc/>
        public ITechnologyAccessControlListConnector AclConnector { get; protected set; }

        /// <inheritdoc/>
        public ITechnologyAnalysisConnector AnalysisConnector { get; protected set; }

        /// <inheritdoc/>
        public ITechnologyModificationConnector ModificationConnector { get; protected set; }

        /// <inheritdoc/>
        public ITechnologyAccessRightConnector AccessRightConnector { get; protected set; }
        #endregion
    }
}
