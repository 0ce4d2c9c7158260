namespace welvanix.suite.core.constants
{
    /// <summary>
    /// This class defines the available tool types to define toolspace sequence.
    /// </summary>
    [welvanix.core.framework.attributes.PocoClass]
    public static class ToolType
    {
        /// <summary>
        /// Tool type which implies an update of the system.
        /// </summary>
        public const int Clean = 1; // 0x0000_0001

        /// <summary>
        /// Tool type which only implies reporting data.
        /// </summary>
        public const int Report = 2; // 0x0000_0002

        /// <summary>
        /// Tool type which handles management processes on the data.
        /// </summary>
        public const int Manage = 4; // 0x0000_0004

    }
}
