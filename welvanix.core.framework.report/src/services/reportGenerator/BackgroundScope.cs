namespace welvanix.core.framework.report.services.reportGenerator
{
    /// <summary>
    /// Provides background scopes.
    /// </summary>
    public enum BackgroundScope
    {
        /// <summary>
        /// Represents the text scope.
        /// </summary>
        Text = 0,

        /// <summary>
        /// Represents the paragraph scope.
        /// </summary>
        Paragraph = 1,

        /// <summary>
        /// Represents the table cell scope.
        /// </summary>
        TableCell = 2
    }
}
