namespace welvanix.technologies.core.data.review
{
    /// <summary>
    /// DIRECT systems select analysis results by their storage query once per analysis;
    /// OBJECT_ASSIGNMENT systems evaluate their expression per modify action.
    /// </summary>
    public static class ReviewSystemTypes
    {
        public const int DIRECT = 1;
        public const int OBJECT_ASSIGNMENT = 2;
    }
}
