namespace welvanix.suite.core
{
    /// <summary>
    /// Defines the Suite service names.
    /// </summary>
    public static class SuiteServiceNames
    {
        /// <summary>
        /// Gets the current tool manager service name.
        /// </summary>
        public const string ToolManagerServiceName = "welvanix.suite.toolManager";

        /// <summary>
        /// Gets the current tool controller service name.
        /// </summary>
        public const string ToolControllerServiceName = "welvanix.suite.toolController";

        /// <summary>
        /// Gets the Suite application programming interface service name.
        /// </summary>
        public const string SuiteApiServiceName = "welvanix.suite.suiteApi";
    }
}
