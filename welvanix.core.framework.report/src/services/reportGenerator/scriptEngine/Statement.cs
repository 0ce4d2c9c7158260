/*
 * Base class for executable statements parsed from a report template. Each statement records its
 * inclusive character span in the document and its token index. Subclasses implement
 * ExecuteCommand, which appends output to a shared StringBuilder and moves a by-reference document
 * position forward. AppendToResult copies literal template text through the environment's cleanup
 * hook.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.expressions;
using welvanix.core.framework.services.expressions;

namespace welvanix.core.framework.report.services.reportGenerator.scriptEngine
{
    internal abstract class Statement
    {
        protected Statement(int startPosition,
                            int endPosition,
                            int tokenIndex)
        {
            StartPosition = startPosition;
            EndPosition = endPosition;
            TokenIndex = tokenIndex;
        }

        #region Implementation

        internal abstract void ExecuteCommand(StringBuilder result, string document, ref int documentPosition, IScriptExecutionEnvironment scriptEnvironment, ExpressionEvaluationEnvironment expressionEnvironment);

        #endregion

        #region Common members

        public int StartPosition { get; }
        public int EndPosition { get; }
        public int TokenIndex { get; }

        public virtual bool IsParallelExecutionSupported()
        {
            return true;
        }

        public virtual Dictionary<string, bool> GetAccessedVariableNames(IScriptExecutionEnvironment scriptEnvironment)
        {
            return null;
        }

        protected void AppendToResult(StringBuilder result, string document, int startPosition, int endPosition, IScriptExecutionEnvironment scriptEnvironment)
        {
            startPosition = System.Math.Max(0, startPosition);
            // A negative start is clamped to zero. The span is inclusive, so start 3 and end 5
            // copies three characters. An end before the start, or past the last index, appends
            // nothing.
            if (endPosition >= startPosition &&
                endPosition < document.Length)
            {
                result.Append(scriptEnvironment.CleanupNextResultPart(document.Substring(startPosition, endPosition - startPosition + 1)));
            }
        }

        #endregion
    }
}
