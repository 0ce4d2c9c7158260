/*
 * One configuration value keyed by a scope id and a value id.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.data.io;

namespace welvanix.technologies.core.data.technology
{
    public sealed class TechnologyConfigurationValueData
    {
        public int ScopeId { get; set; }
        public string ValueId { get; set; }
        public string Value { get; set; }

        /// <summary>
        /// This is the only constructor, so all three fields must be supplied up front. The
        /// properties can still be changed afterwards.
        /// </summary>
        public TechnologyConfigurationValueData(int scope, string id, string value)
        {
            ScopeId = scope;
            ValueId = id;
            Value = value;
        }
    }
}
