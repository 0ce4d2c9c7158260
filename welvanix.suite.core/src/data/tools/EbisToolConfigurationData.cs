namespace welvanix.suite.core.data.tools
{
    /// <summary>
    /// Defines a EBIS tool configuration data.
    /// </summary>
    public sealed class EbisToolConfigurationData : CleanToolConfigurationData
    {
    }
}
