/*
 * Runs the expression evaluator as a service and checks its results: operator precedence,
 * comparisons, the ternary and ?? operators, variables and caller-supplied functions, widening of
 * int products to long, where syntax errors are reported, @@-marked expressions in property values
 * and $foreach expansion of JSON templates. Each test starts its own ServiceManager up to Run,
 * takes the IExpressionEvaluator feature from it and terminates the services at the end.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.expressions;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.clone;
using welvanix.core.framework.interfaces.expressions;
using welvanix.core.framework.services;
using welvanix.core.framework.services.clone;
using welvanix.core.framework.services.environment;
using welvanix.core.framework.services.expressions;
using welvanix.core.framework.services.expressions.engine;
using welvanix.core.framework.services.serialization;
using Xunit;

namespace Backend.Tests.p009
{
    public class ExpressionEvaluatorTests
    {
        [Fact]
        public void ExpressionsAreEvaluatedAndSyntaxErrorsReported()
        {
            var serviceManager = new ServiceManager(new CommandLineService(), new ExpressionEvaluator());
            serviceManager.RunServices(RunLevel.Run);
            var evaluator = serviceManager.GetFeature<IExpressionEvaluator>();
            // "nothing" is bound to null, so "nothing ?? name" falls through to name and gives
            // "caro".
            var variables = new[] { new ExpressionVariableData("count", 5), new ExpressionVariableData("name", "caro"), new ExpressionVariableData("nothing", null) };
            // A function gets the evaluation environment and its evaluated arguments; twice casts
            // the first to int, so twice(count) with count 5 gives 10.
            var functions = new Dictionary<string, Func<IExpressionEvaluationEnvironment, object[], object>> { { "twice", (environment, values) => (int)values[0] * 2 } };

            Assert.Equal(7, evaluator.Evaluate<object>("1 + 2 * 3"));
            Assert.Equal(9, evaluator.Evaluate<object>("(1 + 2) * 3"));
            // A single = compares for equality: count 5 > 2 and name equals "caro", so the first
            // branch "big" is returned.
            Assert.Equal("big", evaluator.Evaluate<string>("count > 2 && name = \"caro\" ? \"big\" : \"small\"", variables));
            Assert.Equal(10, evaluator.Evaluate<object>("twice(count)", variables, functions));
            Assert.Equal("caro", evaluator.Evaluate<string>("nothing ?? name", variables));
            var exception = Assert.Throws<ExpressionCompilerException>(() => evaluator.Evaluate<object>("1 + * 2"));
            // Counting from 0 in "1 + * 2", the misplaced * is character 4, where the error is
            // reported to start.
            Assert.Equal(4, exception.ErrorStartPosition);
            serviceManager.RunServices(RunLevel.Terminate);
        }

        [Fact]
        public void IntProductsWidenAndBrokenOrQuotedExpressionsAreHandled()
        {
            var serviceManager = new ServiceManager(new CommandLineService(), new ExpressionEvaluator());
            serviceManager.RunServices(RunLevel.Run);
            var evaluator = serviceManager.GetFeature<IExpressionEvaluator>();
            var values = new Dictionary<string, string> { { "answer", "@@1 = 1 ? \"yes\" : \"no\"@@" } };

            // 100000 * 100000 is 10^10, past int.MaxValue of 2147483647, so the product comes back
            // as the long 10000000000 and not as a wrapped int.
            Assert.Equal(10000000000L, evaluator.Evaluate<object>("100000 * 100000"));
            // "1 + -" is five characters long, so position 5 lies just past the dangling minus:
            // the missing operand is reported at the end of the text.
            Assert.Equal(5, Assert.Throws<ExpressionCompilerException>(() => evaluator.Evaluate<object>("1 + -")).ErrorStartPosition);
            // Only the part between the @@ marks is evaluated; 1 = 1 holds, so "answer" becomes
            // "yes".
            Assert.Equal("yes", evaluator.EvaluatePropertyValues(values, new ExpressionEvaluationEnvironment(serviceManager))["answer"]);
            serviceManager.RunServices(RunLevel.Terminate);
        }

        [Fact]
        public void ForeachTakesTheWholeExpressionRenamesOnlyInsideExpressionsAndClonesStandWhereTheirTemplateStood()
        {
            var serviceManager = new ServiceManager(new CommandLineService(), new ExpressionEvaluator(), new JsonObjectSerializerService(), new CloneService());
            serviceManager.RunServices(RunLevel.Run);
            var variables = new List<ExpressionVariableData>();
            // pair returns its arguments as a list, so pair(1, 2) yields two items and the
            // $foreach entry expands to two clones.
            var functions = new Dictionary<string, Func<IExpressionEvaluationEnvironment, object[], object>> { { "pair", (environment, values) => new List<object>(values) } };
            var template = JObject.Parse("{\"tasks\":[{\"$foreach\":\"item, pair(1, 2)\",\"args\":[\"@@item@@\",\"item\",\"@@item@@\"]}]}");

            var result = template.ExecutePropertyScripts(serviceManager.GetFeature<IClone>(), serviceManager.GetFeature<IExpressionEvaluator>(), ref variables, functions);

            // Each clone drops the $foreach key and "@@item@@" becomes "@@___item__0__@@" or
            // "@@___item__1__@@" by item index, while the bare string "item" outside @@ is left
            // alone. Two clones show that the comma inside pair(1, 2) stays part of the
            // expression.
            Assert.Equal("[{\"args\":[\"@@___item__0__@@\",\"item\",\"@@___item__0__@@\"]},{\"args\":[\"@@___item__1__@@\",\"item\",\"@@___item__1__@@\"]}]", result["tasks"].ToString(Formatting.None));

            template = JObject.Parse("{\"tasks\":[{\"n\":\"first\"},{\"$foreach\":\"a, pair(1, 2)\",\"x\":\"@@a@@\"},{\"$foreach\":\"b, pair(3, 4)\",\"y\":\"@@b@@\"}]}");
            result = template.ExecutePropertyScripts(serviceManager.GetFeature<IClone>(), serviceManager.GetFeature<IExpressionEvaluator>(), ref variables, functions);
            // The plain entry stays first and each pair of clones takes its own template's place,
            // in template order.
            Assert.Equal("[{\"n\":\"first\"},{\"x\":\"@@___a__0__@@\"},{\"x\":\"@@___a__1__@@\"},{\"y\":\"@@___b__0__@@\"},{\"y\":\"@@___b__1__@@\"}]", result["tasks"].ToString(Formatting.None));
            serviceManager.RunServices(RunLevel.Terminate);
        }
    }
}
