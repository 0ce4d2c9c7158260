namespace welvanix.core.framework.services.program
{
    /// <summary>
    /// The start list of the main service when each micro service runs as its own process.
    /// </summary>
    public sealed class ProcessMainServiceMicroServiceConfigurationService : ProgramMainServiceMicroServiceConfigurationService
    {
    }
}
