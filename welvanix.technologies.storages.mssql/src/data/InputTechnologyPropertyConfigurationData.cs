/*
 * Describes one configurable property of a technology: its Name, DisplayName, integer DataType,
 * and flags for hidden, read-only and single-value.
 */
using welvanix.technologies.core.data;

namespace welvanix.technologies.storages.mssql.data
{
    public sealed class InputTechnologyPropertyConfigurationData
    {
        public int TechnologyId { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public int DataType { get; set; }
        public bool IsHidden { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsSingleValue { get; set; }
    }
}
