/*
 * Describes a category of access rights with a localized code, name and description, a color,
 * ordering values, and the technology ids it applies to.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.security;

namespace welvanix.technologies.core.data
{
    [PocoClass]
    public sealed class AccessRightCategoryData
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool IsBuiltin { get; set; }
        public bool IsSpecial { get; set; }
        public int GroupIndex { get; set; }
        public LanguageStringData Code { get; set; }
        public LanguageStringData DisplayName { get; set; }
        public LanguageStringData Description { get; set; }
        public uint Color { get; set; }
        /// <summary>
        /// Both orders default to -1 until set, so an unassigned category can be told apart from
        /// one placed at position zero.
        /// </summary>
        public int AnalysisOrder { get; set; } = -1;
        public int DisplayOrder { get; set; } = -1;
        /// <summary>
        /// Starts as an empty array, so a category with no technologies yields no ids rather than
        /// null.
        /// </summary>
        public int[] TechnologyIds { get; set; } = new int[0];
    }
}
