namespace welvanix.technologies.core.interfaces.modification
{
    using System.Collections.Generic;
    using welvanix.technologies.core.data.configuration;
    using welvanix.technologies.core.data.modification;

    /// <summary>
    /// An executor that is able to execute modify actions of its technology 
    /// for a specific connection to the target technology.
    /// </summary>
    public interface IModifyExecutor
    {
        /// <summary>
        /// Gets the technology that this executor supports changes on.
        /// </summary>
        public int SupportedTechnology { get; }

        /// <summary>
        /// Gets all possible modify actions that can be supported by this executor.
        /// </summary>
        public int[] SupportedModifyActionIds { get; }

        /// <summary>
        /// Executes a specific ModifyActionData.
        /// </summary>
        /// <param name="modifyAction">The ModifyActionData to execute.</param>
        /// <param name="requiredModifyActionVariables">Variables required by the ModifyActionData.</param>
        /// <param name="systemEntryPoint">The SystemEntryPointData to execute the ModifyActionData to.</param>
        /// <param name="modificationInformation">The target modification that is being executed.</param>
        /// <returns>The result of the modify action.</returns>
        public ModifyResultData[] ExecuteModify(
            ModifyActionData modifyAction,
            Dictionary<string, Dictionary<string, object>> requiredModifyActionVariables,
            SystemEntryPointData systemEntryPoint,
            ModificationInformationData modificationInformation);
    }
}
