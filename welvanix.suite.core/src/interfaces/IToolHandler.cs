using welvanix.core.framework.interfaces.services;
using welvanix.suite.core.data;

namespace welvanix.suite.core.interfaces
{
    /// <summary>
    /// This interface defines methods and properties to handle tools.
    /// </summary>
    public interface IToolHandler
    {
        /// <summary>
        /// Gets the tool identifier handled by this service.
        /// </summary>
        string ToolId { get; }

        /// <summary>
        /// Gets the tool command line configuration parameters of a tool.
        /// </summary>
        /// <returns></returns>
        object GetToolConfigurationFromCommandLineParameters(ToolDefinitionData toolDefinition);

        /// <summary>
        /// Gets the configuration parameters of a tool.
        /// </summary>
        /// <returns></returns>
        ToolConfigurationParameterDefinitionData[] GetConfigurationParameterDefinitions(ToolDefinitionData toolDefinition);

        /// <summary>
        /// Gets the configuration parameters groupings of a tool.
        /// </summary>
        /// <returns></returns>
        ToolConfigurationParameterGroupDefinitionData[] GetConfigurationParameterGroupDefinitions(ToolDefinitionData toolDefinition);

        /// <summary>
        /// Validates the tool parameter selection.
        /// </summary>
        /// <param name="toolDefinition"></param>
        /// <param name="currentToolConfiguration"></param>
        ToolConfigurationValidationResultData ValidateToolConfiguration(ToolDefinitionData toolDefinition, object currentToolConfiguration);

        /// <summary>
        /// Gets the tool task pipeline execution context.
        /// </summary>
        ToolTaskPipelineContextData BuildTaskPipelineContext(ToolDefinitionData toolDefinition, int userId,
                                                             object toolConfiguration);
    }
}
