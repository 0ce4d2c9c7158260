namespace welvanix.core.framework.report.data
{
    /// <summary>
    /// Provides variable data.
    /// </summary>
    public sealed class ReportVariableData
    {
        /// <summary>
        /// Gets and sets the name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets and sets the expression.
        /// </summary>
        public string Expression { get; set; }

        /// <summary>
        /// Gets and sets the value.
        /// </summary>
        public object Value { get; set; }
    }
}
