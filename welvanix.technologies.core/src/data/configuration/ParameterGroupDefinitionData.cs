/*
 * Group id plus a display order number.
 */
namespace welvanix.technologies.core.data.configuration
{
    public class ParameterGroupDefinitionData
    {
        public string Id { get; set; }
        public int DisplayOrder { get; set; }
    }
}
