/*
 * One named action parameter whose value may be of any type.
 */
namespace welvanix.technologies.core.data.modification
{
    public sealed class ModifyActionParameterData
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }
}
