/*
 * Resolves expression placeholders in one pipeline task by round-tripping its configuration
 * through JSON. The configuration is serialized with the given serializer, and matching string
 * values are evaluated and swapped for tokens of their results. The edited tree is then
 * deserialized back into task.Configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.data.expressions;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.interfaces.expressions;
using welvanix.core.framework.interfaces.serialization;
using Newtonsoft.Json.Linq;

namespace welvanix.core.framework.extensions
{
    public static partial class TaskPipelineDefinitionExtension
    {
        /// <summary>
        /// Once every task the given task waits for is finished, each "@@expression@@" string in its
        /// configuration is replaced by the value of the expression. A failing expression stays as
        /// it is unless throwOnError is set.
        /// </summary>
        private static void ResolveTaskPipelineTaskVariables(TaskPipelineTaskItemConfigurationData task, IObjectSerializer objectSerializer, IExpressionEvaluator expressionEvaluator,
            ExpressionVariableData[] variables, Dictionary<string, Func<IExpressionEvaluationEnvironment, object[], object>> functions, string[] finishedTaskIds, bool throwOnError)
        {
            // A task with no FinishedTaskIds, or whose ids all appear in finishedTaskIds (compared
            // ignoring case), goes ahead. A null finishedTaskIds counts as empty, so any
            // prerequisite then skips the task.
            if (task.FinishedTaskIds?.Any(taskId => !(finishedTaskIds ?? Array.Empty<string>()).Contains(taskId, StringComparer.OrdinalIgnoreCase)) == true)
                return;

            var configuration = JObject.Parse(objectSerializer.Serialize(task.Configuration));

            // Only whole strings match. "@@x@@" (length 5) qualifies, "@@@@" fails the length
            // check, and "a @@x@@" fails StartsWith. ToArray takes the list first, because Replace
            // changes the tree being walked.
            foreach (var value in configuration.Descendants().OfType<JValue>().Where(v => v.Value is string text && text.Length > 4 && text.StartsWith("@@") && text.EndsWith("@@")).ToArray())
            {
                // For "@@a+b@@" (length 7) this takes 3 characters from index 2, giving "a+b".
                var expressionText = ((string)value.Value).Substring(2, ((string)value.Value).Length - 4);
                try
                {
                    var result = expressionEvaluator.Evaluate<object>(expressionText, variables, functions);
                    // A null result becomes a JSON null. Any other result becomes a token of its
                    // own type, so a number or object replaces the string.
                    value.Replace(result == null ? JValue.CreateNull() : JToken.FromObject(result));
                }
                catch when (!throwOnError)
                {
                }
            }

            // The configuration object is replaced with a new one even when no value matched.
            task.Configuration = objectSerializer.Deserialize<TaskConfigurationData>(configuration.ToString());
        }
    }
}
