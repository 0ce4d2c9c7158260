using welvanix.core.framework.data.localization;
using welvanix.suite.core.data;

namespace welvanix.suite.core.interfaces
{
    /// <summary>
    /// This interface defines method that allow consuming the analysis results associated to a tool collection execution.
    /// </summary>
    public interface IToolGuide
    {
        /// <summary>
        /// Gets the clean up tool execution progress for a specified claim id and technology id.
        /// </summary>
        /// <param name="claimId">Id that identifies the claim.</param>
        /// <param name="technologyId">Id that identifies the technology.</param>
        /// <returns>Array of tools preformed during cleanup.</returns>
        ToolProgressData[] GetCleanupProgress(int claimId, int technologyId);

        /// <summary>
        /// Gets the next cleanup tool execution configuration for a specified claim id, technology id, and list of executed tools.
        /// </summary>
        /// <param name="claimId">Id that identifies the claim.</param>
        /// <param name="technologyId">Id that identifies the technology.</param>
        /// <returns>if all tools have been executed returns null, else return the next tool to execute.</returns>
        object GetNextCleanupConfiguration(int claimId, int technologyId);

        /// <summary>
        /// Get tool configuration and validation messages for a specified tool id and system ids.
        /// </summary>
        /// <param name="toolId">id that identifies the tool.</param>
        /// <param name="systemEntryPointIds">Ids that identify the system entry points.</param>
        /// <param name="error">An error containing step errors, null if there were no errors.</param>
        /// <param name="warning">Warning issues during execution.</param>
        /// <param name="info">Info or communication issues during execution.</param>
        void GetToolVerificationMessages(string toolId, int[] systemEntryPointIds,
                                                    out LanguageStringData error, out LanguageStringData warning,
                                                    out LanguageStringData info);
    }
}
