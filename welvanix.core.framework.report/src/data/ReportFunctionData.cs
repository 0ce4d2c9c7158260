namespace welvanix.core.framework.report.data
{
    /// <summary>
    /// Provides report function data.
    /// </summary>
    public sealed class ReportFunctionData
    {
        /// <summary>
        /// Gets and sets the name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets and sets the parameters.
        /// </summary>
        public string[] Parameters { get; set; }

        /// <summary>
        /// Gets and sets the expression.
        /// </summary>
        public string Expression { get; set; }
    }
}
