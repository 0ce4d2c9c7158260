/*
 * Says how one property of a technology is shown and edited: display name, data type, and hidden,
 * read-only and single-value flags.
 */
namespace welvanix.technologies.core.data.resource
{
    public sealed class PropertyConfigurationData
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public int TechnologyId { get; set; }
        public int DataType { get; set; }
        public bool IsHidden { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsSingleValue { get; set; }
    }
}
