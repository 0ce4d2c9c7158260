namespace welvanix.suite.core.data
{
    using welvanix.core.framework.attributes;
    using welvanix.core.framework.data.localization;

    /// <summary>
    /// Tool information.
    /// </summary>
    [PocoClass]
    public sealed class ToolInformationData
    {
        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        /// <value>The identifier.</value>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the acronym.
        /// </summary>
        /// <value>The acronym.</value>
        public string Acronym { get; set; }

        /// <summary>
        /// Gets or sets the color.
        /// </summary>
        /// <value>The color.</value>
        public string Color { get; set; }

        /// <summary>
        /// Gets or sets the name or names.
        /// </summary>
        /// <value>The name or names.</value>
        public LanguageStringData Name { get; set; }

        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>The type.</value>
        public int Type { get; set; } = 1;

        /// <summary>
        /// Gets or sets the description or descriptions.
        /// </summary>
        /// <value>The description or descriptions.</value>
        public LanguageStringData Description { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is preview.
        /// </summary>
        /// <value><c>true</c> if this instance is preview; otherwise, <c>false</c>.</value>
        public bool IsPreview { get; set; } = false;

        /// <summary>
        /// Gets or sets the analyzer identifiers.
        /// </summary>
        /// <value>The analyzer identifiers.</value>
        public string[] AnalyzerIds { get; set; }

        /// <summary>
        /// Gets or sets assigned technology identifiers.
        /// </summary>
        public int[] TechnologyIds { get; set; } = [1, 2, 3, 4];

        /// <summary>
        /// Gets or sets assigned object types.
        /// </summary>
        public int[] ObjectTypes { get; set; } = [1073741824, 536870912, 1073741825, 1073741840, 1073741856, 1073741888, 536871040, 536871168, 536871424, 536871936, 1073743872, 1073745920, 536879104, 1342177280, 536872960, 536887296, 536903680, 537001984];
    }
}
