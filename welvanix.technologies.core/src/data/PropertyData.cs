/*
 * A named property with an id and a list of string values. The PropertyExtension readers take its
 * last value.
 */
using welvanix.core.framework.attributes;

namespace welvanix.technologies.core.data
{
    [PocoClass]
    public sealed class PropertyData
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string[] Values { get; set; }
    }
}
