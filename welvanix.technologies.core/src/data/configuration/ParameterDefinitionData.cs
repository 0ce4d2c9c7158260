/*
 * Non-sealed description of one configuration parameter: its identity, grouping, data type and
 * default, and the bounds and pattern its value is checked against. The properties are plain and
 * settable, with no validation of their own.
 */
namespace welvanix.technologies.core.data.configuration
{
    public class ParameterDefinitionData
    {
        public string Id { get; set; }
        public string VariableName { get; set; }
        public string GroupId { get; set; }
        public string[] Path { get; set; }
        public int DataType { get; set; }
        public object DefaultValue { get; set; }
        public string IsEnabledExpression { get; set; }
        public string IsVisibleExpression { get; set; }
        public int MinListLength { get; set; }
        public int MaxListLength { get; set; }
        /// <summary>
        /// Number bounds are long while list and string bounds are int; all of them are 0 when
        /// unset.
        /// </summary>
        public long MinNumberValue { get; set; }
        public long MaxNumberValue { get; set; }
        public int MinStringLength { get; set; }
        public int MaxStringLength { get; set; }
        public string StringValueRegEx { get; set; }
        public int[] TechnologyIds { get; set; }
        public int[] AccountReferenceTypes { get; set; }
    }
}
