namespace welvanix.suite.core.constants
{

    /// <summary>
    /// This class defines the available system components.
    /// </summary>
    [welvanix.core.framework.attributes.PocoClass]
    public static class SuiteSystemComponents
    {
        /// <summary>
        /// Defines the Suite service system component.
        /// </summary>
        public const int SuiteService = 0x10000;
    }
    
}
