namespace welvanix.suite.core.data
{
    using welvanix.core.framework.attributes;
    using welvanix.core.framework.data.localization;

    /// <summary>
    /// List item information.
    /// </summary>
    [PocoClass]
    public sealed class ListItemData
    {
        /// <summary>
        /// Gets or sets the name or names.
        /// </summary>
        /// <value>The name or names.</value>
        public LanguageStringData Name { get; set; }

        /// <summary>
        /// Gets or sets the user defined name.
        /// </summary>
        /// <value>The user defined name.</value>
        public string UserDefinedName { get; set; }

        /// <summary>
        /// Gets or sets information about the contents or names of this item.
        /// </summary>
        /// <value>The description or names of the parameter.</value>
        public LanguageStringData Description { get; set; }

        /// <summary>
        /// Gets or sets the user defined description.
        /// </summary>
        /// <value>The user Defined description.</value>
        public string UserDefinedDescription { get; set; }

        /// <summary>
        /// Gets or sets the value of this item.
        /// </summary>
        /// <value>The value of the parameter.</value>
        public object Value { get; set; }

        /// <summary>
        /// Gets or sets the parameter identifier. This parameter can only be set, if added by code! This parameter is readonly!
        /// </summary>
        public string ParameterId { get; set; }
    }
}
