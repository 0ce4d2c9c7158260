/*
 * Holds support and licensing mail addresses and web page URLs as compile-time constants, which C#
 * copies into each calling assembly at build time.
 */
using welvanix.core.framework.attributes;

namespace welvanix.core.configuration.data
{
    [PocoClass]
    public static class MivavelAddresses
    {
        public const string SupportMail = "support@vendor.example";
        public const string LicenseMail = "license@vendor.example";
        public const string MivavelBlogUrl = "https://vendor.example/blog/";
        public const string CaroSuiteUrl = "https://vendor.example/caro-suite/";
        /// <summary>
        /// Joined at compile time from CaroSuiteUrl and a fragment, so changing that base also
        /// changes this value.
        /// </summary>
        public const string CaroSuiteOverviewUrl = CaroSuiteUrl + "#overview";
        public const string MivavelNewsUrl = "https://vendor.example/news/";
        public const string MivavelKnowledgeDfsIssuesWithSharesUrl = "https://vendor.example/dfs-probleme-mit-freigaben/";
    }
}
