/*
 * A property change: the property name, a merge expression and the new values.
 */
namespace welvanix.technologies.core.data.modification
{
    public sealed class ModifyObjectPropertyData
    {
        public string PropertyName { get; set; }
        public string MergeExpression { get; set; }
        public string[] NewValue { get; set; }
    }
}
