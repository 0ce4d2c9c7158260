/*
 * A system's id, name and URI, with its array of property records.
 */
using welvanix.technologies.core.data;

namespace welvanix.technologies.core.data.configuration
{
    public sealed class SystemData
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Uri { get; set; }
        public PropertyData[] Properties { get; set; }
    }
}
