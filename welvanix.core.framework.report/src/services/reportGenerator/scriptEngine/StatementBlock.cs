/*
 * Runs nested statements in order against one output buffer and one document position, so each
 * statement continues where the previous one stopped. Variables first created inside the block are
 * removed afterwards. Parallel support and accessed variables are combined from the children.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using welvanix.core.framework.extensions;
using welvanix.core.framework.services.expressions;

namespace welvanix.core.framework.report.services.reportGenerator.scriptEngine
{
    internal class StatementBlock : Statement
    {
        public StatementBlock(int startPosition,
                              int endPosition,
                              int tokenIndex) : base(startPosition, endPosition, tokenIndex)
        {}

        #region Additional members

        public List<Statement> NestedStatements { get; } = new List<Statement>();

        #endregion

        #region Base implementation

        internal override void ExecuteCommand(StringBuilder result, string document, ref int documentPosition, IScriptExecutionEnvironment scriptEnvironment, ExpressionEvaluationEnvironment expressionEnvironment)
        {
            var initialVariableNames = expressionEnvironment.GetVariableNames();

            foreach (var nestedStatement in NestedStatements)
            {
                nestedStatement.ExecuteCommand(result, document, ref documentPosition, scriptEnvironment, expressionEnvironment);
            }

            // Only names that did not exist before the block ran are removed, so pre-existing
            // variables keep any values assigned inside it.
            foreach (var variableName in expressionEnvironment.GetVariableNames().Where(vn => !initialVariableNames.Contains(vn)))
            {
                expressionEnvironment.RemoveVariable(variableName);
            }
        }

        private bool? isParallelExecutionSupported;

        public override bool IsParallelExecutionSupported()
        {
            // Computed once and cached, so statements added to NestedStatements later are ignored.
            // An empty block reports true.
            if (!isParallelExecutionSupported.HasValue)
            {
                isParallelExecutionSupported = NestedStatements.All(s => s.IsParallelExecutionSupported());
            }
            return isParallelExecutionSupported.Value;
        }

        public override Dictionary<string, bool> GetAccessedVariableNames(IScriptExecutionEnvironment scriptEnvironment)
        {
            // With no nested statements, the method returns null, the same as the base default.
            Dictionary<string, bool> accessedVariableNames = null;

            foreach (var statement in NestedStatements)
            {
                accessedVariableNames = accessedVariableNames.Merge(statement.GetAccessedVariableNames(scriptEnvironment));
            }

            return accessedVariableNames;
        }

        #endregion
    }
}
