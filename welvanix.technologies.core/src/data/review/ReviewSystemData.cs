/*
 * Defines a review system: its type as an int, a builtin flag, localized and user-defined names
 * and descriptions, and fields for both an expression and a storage query.
 */
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.query;

namespace welvanix.technologies.core.data.review
{
    public sealed class ReviewSystemData
    {
        public int Id { get; set; }
        public int Type { get; set; }
        public bool Builtin { get; set; }
        public LanguageStringData Name { get; set; }
        public LanguageStringData Description { get; set; }
        public string UserDefinedName { get; set; }
        public string UserDefinedDescription { get; set; }
        public string Expression { get; set; }
        public StorageQueryData StorageQuery { get; set; }
    }
}
