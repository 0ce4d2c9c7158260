using welvanix.core.framework.attributes;
using welvanix.core.framework.data.io;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.scanner;

namespace welvanix.technologies.core.interfaces.analysis
{
    /// <summary>
    /// This interface represents access control list analyzers.
    /// </summary>
    public interface IAccessControlListAnalyzer : IAnalyzer
    {
        /// <summary>
        /// Gets the execution order of the analyzer for access control list analysis.
        /// </summary>
        int AnalyzerOrder { get; }

        /// <summary>
        /// Gets whether the analyzed access control list requires the parent object's access control list.
        /// </summary>
        bool RequireParentAcl { get; }

        /// <summary>
        /// Analyzes an access control list.
        /// </summary>
        /// <param name="scanStartTime">The date and time when the current scan process started.</param>
        /// <param name="analyzerConfiguration">An analyzer configuration instance for the current analysis process.</param>
        /// <param name="parentId">The local identification code for the object that holds the parent access control list.</param>
        /// <param name="parentAcl">The parent access control list. Parent access control lists are mostly used for special access control entry inheritance. This parameter should be <see langword="null"/> when analyzers do not require the parent access control list.</param>
        /// <param name="acl">The access control list.</param>
        /// <param name="existingAnalyzerResults">A list of existing analysis results for the specified access control list.</param>
        /// <returns>A new analysis result.</returns>
        AnalyzerResultData[] AnalyzeAccessControlLists(
            System.DateTime scanStartTime,
            object analyzerConfiguration,
            int parentId,
            AccessControlListData parentAcl,
            AccessControlListData acl,
            System.Collections.Generic.List<AnalyzerResultData> existingAnalyzerResults
        );

        /// <summary>
        /// Handles the cases where an analyzed access control list belongs to a read-only object (probably on a removable drive letter).
        /// </summary>
        /// <param name="analyzerConfiguration">The currently used analyzer configuration object.</param>
        /// <param name="analyzerResult">An analysis result instance created by another analyzer.</param>
        /// <param name="resource">The resource the analysis result belongs to.</param>
        void HandleReadOnlyObject(
            object analyzerConfiguration,
            AnalyzerResultData analyzerResult,
            ResourceData resource
        );
            
        /// <summary>
        /// Determines whether an analysis result, which was created by another analyzer, is applicable correctly to the specified object.
        /// </summary>
        /// <param name="analyzerConfiguration">The currently used analyzer configuration object.</param>
        /// <param name="analyzerResult">An analysis result instance created by another analyzer.</param>
        /// <param name="resource">The resource the analysis result belongs to.</param>
        /// <returns><see langword="true"/> when the specified result is applicable; otherwise <see langword="false"/>.</returns>
        bool IsResultApplicableToResource(
            object analyzerConfiguration,
            AnalyzerResultData analyzerResult,
            ResourceData resource
        );
    }
}
