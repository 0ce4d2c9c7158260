/*
 * Integer ids of script languages, with 0 reserved for an unknown type.
 */
using welvanix.core.framework.attributes;

namespace welvanix.core.framework.constants.scripting
{
    [PocoClass]
    public static class ScriptTypes
    {
        public const int Unknown = 0;

        public const int PowerShell = 1;
    }
}
