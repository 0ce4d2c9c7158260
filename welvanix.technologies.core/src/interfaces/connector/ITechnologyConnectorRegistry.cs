namespace welvanix.technologies.core.interfaces.connector
{
    using welvanix.core.framework.interfaces.services;
    using welvanix.core.framework.exceptions;

    /// <summary>
    /// Central lookup from technology id to its connector.
    /// </summary>
    public interface ITechnologyConnectorRegistry : IFeature
    {
        /// <summary>
        /// Registers a technology connector for a specific technology.
        /// </summary>
        /// <param name="technologyId">The technology for which to register the connector for.</param>
        /// <param name="technologyConnector">The connector registered for the technology.</param>
        public void RegisterTechnologyConnector(int technologyId, ITechnologyConnector technologyConnector);

        /// <summary>
        /// Gets a list of all registered technologies ids.
        /// </summary>
        /// <returns>An array with all registered technology ids.</returns>
        public int[] GetTechnologyIds();

        /// <summary>
        /// Gets the technology connector for a specific technology.
        /// Returns null if there is none registered for that technology.
        /// Throws an exception if the connector is not loaded.
        /// </summary>
        /// <param name="technologyId">The technology for which the connector is registered for.</param>
        /// <returns>The connector registered for the technology. If there is none for the given technology, null is returned.</returns>
        /// <exception cref="ModuleNotLoadedException">Thrown if the connector for the technology is not loaded.</exception>
        public ITechnologyConnector GetTechnologyConnector(int technologyId);
    }
}
