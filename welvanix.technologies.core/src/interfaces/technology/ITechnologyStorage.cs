namespace welvanix.technologies.core.interfaces.technology
{
    using welvanix.core.framework.data.query;
    using welvanix.core.framework.interfaces.services;
    using welvanix.technologies.core.data.resource;

    /// <summary>
    /// Stores technology configuration values and property configurations.
    /// </summary>
    public interface ITechnologyStorage : IFeature
    {
        /// <summary>
        /// Stores values for technology specific configuration.
        /// </summary>
        /// <param name="technologyId">Technology id.</param>
        /// <param name="technologyConfigurationValues">Technology configuration values.</param>
        public void SetTechnologyConfigurationValues(int technologyId, welvanix.technologies.core.data.technology.TechnologyConfigurationValueData[] technologyConfigurationValues);

        /// <summary>
        /// Reads stored technology specific configuration values from the database.
        /// </summary>
        /// <param name="technologyId">Technology id.</param>
        /// <returns>Stored technology configuration values.</returns>
        public welvanix.technologies.core.data.technology.TechnologyConfigurationValueData[] GetTechnologyConfigurationValues(int technologyId);


        /// <summary>
        /// Stores technology specific property configurations.
        /// </summary>
        /// <param name="propertyConfigurations">Property configurations to store.</param>
        public void SetTechnologyPropertyConfigurations(PropertyConfigurationData[] propertyConfigurations);

        /// <summary>
        /// Updates technology specific property configurations.
        /// </summary>
        /// <param name="propertyConfigurations">Property configurations to update.</param>
        public void UpdateTechnologyPropertyConfigurations(PropertyConfigurationData[] propertyConfigurations);

        /// <summary>
        /// Gets the numeric information of a technology.
        /// </summary>
        /// <param name="propertyNames">Property names to filter, if null or empty, all configurations are returned.</param>
        /// <returns>Numeric information of a technology.</returns>
        public PropertyConfigurationData[] GetTechnologyPropertyConfigurations(string[] propertyNames = null);
    }
}
