using welvanix.core.framework.interfaces.services;
using welvanix.suite.core.data;

namespace welvanix.suite.core.interfaces
{
    /// <summary>
    /// This interface defines method to configurate and execute the WELVANIX Suite tools.
    /// </summary>
    [welvanix.core.framework.attributes.ExpressionStandardVariable("services.information.Tool")]
    public interface IToolManager : IFeature
    {
        /// <summary>
        /// Registers the singleton specific tool handler.
        /// </summary>
        /// <param name="toolHandler"></param>
        void Register(IToolHandler toolHandler);

        /// <summary>
        /// Gets the supported tool identifiers.
        /// </summary>
        /// <returns>The supported tool identifiers.</returns>
        string[] GetToolIds();

        /// <summary>
        /// Gets the tool definition.
        /// </summary>
        /// <param name="toolId"></param>
        /// <returns></returns>
        ToolDefinitionData GetToolConfiguration(string toolId);

        /// <summary>
        /// Gets the tool command line configuration parameters of a tool.
        /// </summary>
        /// <returns></returns>
        object GetToolConfigurationFromCommandLineParameters(string toolId);

        /// <summary>
        /// Gets the configuration parameters of the specified tools.
        /// </summary>
        /// <param name="toolIds"></param>
        /// <returns></returns>
        ToolConfigurationParameterDefinitionData[] GetConfigurationParameterDefinitions(string[] toolIds);

        /// <summary>
        /// Gets the configuration parameter groupings of the specified tools.
        /// </summary>
        /// <param name="toolIds"></param>
        /// <returns></returns>
        ToolConfigurationParameterGroupDefinitionData[] GetConfigurationParameterGroupDefinitions(string[] toolIds);

        /// <summary>
        /// Validates the tool parameter selection.
        /// </summary>
        /// <param name="toolIds"></param>
        /// <param name="toolConfiguration"></param>
        ToolConfigurationValidationResultData ValidateToolConfiguration(string[] toolIds, object toolConfiguration);

        /// <summary>
        /// Gets the tool task pipeline context.
        /// </summary>
        ToolTaskPipelineContextData BuildTaskPipelineContext(int userId, string toolId, object toolConfiguration);
    }
}
