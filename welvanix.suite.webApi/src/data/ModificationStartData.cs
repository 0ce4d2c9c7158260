/*
 * Plain data holder for starting a modification: a user comment, a UTC start time, and a localized
 * name and description.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.data.localization;
using welvanix.technologies.core.data;
using System;

namespace welvanix.suite.webApi.data
{
    [PocoClass]
    public sealed class ModificationStartData
    {
        public string UserComment { get; set; }
        public DateTime StartUtcTime { get; set; }
        public LanguageStringData ModificationName { get; set; }
        public LanguageStringData ModificationDescription { get; set; }
    }
}
