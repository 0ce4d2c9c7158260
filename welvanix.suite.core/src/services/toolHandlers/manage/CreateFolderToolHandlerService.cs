/*
 * Turns a create-folder configuration into task pipeline input. Validation checks the modification
 * comment and the parent folder resource. GetToolInputVariables packs the parent, name and
 * inheritance flag into one NewFolder object and adds the comment beside it.
 * BuildTaskPipelineContext combines those variables with the definition's pipeline; there is no
 * command-line path.
 */
namespace welvanix.suite.core.services.toolHandlers.manage
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using welvanix.core.framework.attributes;
    using welvanix.technologies.core.data.scanner;
    using welvanix.core.framework.constants.services;
    using welvanix.suite.core.data;
    using welvanix.suite.core.data.tools.manage;

    public sealed class CreateFolderToolHandlerService : ToolHandlerService<CreateFolderToolConfigurationData>
    {
        public override String ToolId => "welvanix.manage.createFolder";

        #region DataStructures

        /// <summary>
        /// Groups the three folder settings into the single value stored under the NewFolder input
        /// variable.
        /// </summary>
        private sealed class NewFolderManageConfigurationData
        {
            public ResourceData ParentFolder { get; set; }

            public String Name { get; set; }

            public Boolean InheritAccessRights { get; set; }
        }

        #endregion

        #region Methods
        
        /// <summary>
        /// Always throws NotSupportedException, so this tool cannot be configured from command-line
        /// parameters.
        /// </summary>
        public override Object GetToolConfigurationFromCommandLineParameters(ToolDefinitionData toolDefinition) => throw new NotSupportedException();

        protected override ToolConfigurationValidationResultData ValidateToolConfiguration(ToolDefinitionData toolDefinition, CreateFolderToolConfigurationData toolConfiguration)
        {
            List<ToolConfigurationParameterValidationResultData> parameterValidationsResults =
                    new List<ToolConfigurationParameterValidationResultData>()
                    {
                            ValidateModificationComment("welvanix.modificationComment", toolConfiguration.ModificationComment),
                            ValidateResources("welvanix.createFolder.parentFolder", 1, 1, toolConfiguration.NewFolderParentResource)
                    };

            // HasErrors is true when either of the two checks reports an error.
            return new ToolConfigurationValidationResultData() { HasErrors = parameterValidationsResults.Any(tcpvr => tcpvr.HasError), ParameterValidationsResults = parameterValidationsResults.ToArray() };
        }

        /// <summary>
        /// Passes a fresh empty dictionary, to which GetToolInputVariables adds NewFolder and
        /// ModificationComment.
        /// </summary>
        protected override ToolTaskPipelineContextData BuildTaskPipelineContext(ToolDefinitionData toolDefinition, Int32 userId, CreateFolderToolConfigurationData toolConfiguration) =>
                new ToolTaskPipelineContextData()
                {
                        TaskPipelineDefinition = toolDefinition.TaskPipelineDefinition,
                        InputVariables = GetToolInputVariables(toolDefinition, userId, new Dictionary<String, Object>(), toolConfiguration)
                };

        protected override Dictionary<String, Object> GetToolInputVariables(ToolDefinitionData toolDefinition, Int32 userId, Dictionary<String, Object> inputVariables, CreateFolderToolConfigurationData toolConfiguration)
        {
            Dictionary<String, Object> result = base.GetToolInputVariables(toolDefinition, userId, inputVariables, toolConfiguration);

            inputVariables.Add(
                    "NewFolder",
                    new NewFolderManageConfigurationData()
                    {
                            ParentFolder = toolConfiguration.NewFolderParentResource.First(),
                            Name = toolConfiguration.NewFolderName,
                            InheritAccessRights = toolConfiguration.NewFolderInheritAccessRights
                    });

            inputVariables.Add("ModificationComment", toolConfiguration.ModificationComment);

            return result;
        }

        #endregion
    }
}
