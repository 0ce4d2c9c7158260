/*
 * Resolves the right side of a member access such as 'a.b': names are looked up as members of a
 * reference object instead of as variables. A JSON leaf value yields null, and other JSON tokens
 * are indexed by name. Dynamic objects are queried through the C# runtime binder, and any other
 * object is searched for a public property, then a public field, on its type. Variable listing and
 * setting are passed to the outer environment, function calls are rejected, and results are
 * returned unchanged.
 */
using welvanix.core.framework.data.expressions;
using welvanix.core.framework.interfaces.expressions;
using Newtonsoft.Json.Linq;
using System;
using System.Dynamic;
using System.Linq;
using System.Reflection;

namespace welvanix.core.framework.services.expressions.engine
{
    internal sealed class PropertyReferenceExpressionEvaluationEnvironment : IExpressionEvaluationEnvironment
    {
        private readonly IExpressionEvaluationEnvironment expressionEvaluationEnvironment;
        private readonly object referenceObject;

        public ServiceManager Context { get; }


        public PropertyReferenceExpressionEvaluationEnvironment(object referenceObject, IExpressionEvaluationEnvironment expressionEvaluationEnvironment)
        {
            // The context is copied from the outer environment so nested evaluation sees the same
            // service manager.
            Context = expressionEvaluationEnvironment.Context;
            this.referenceObject = referenceObject;
            this.expressionEvaluationEnvironment = expressionEvaluationEnvironment;
        }

        #region Implementation of IExpressionEvaluationEnvironment

        public string[] GetVariableNames()
        {
            return expressionEvaluationEnvironment.GetVariableNames();
        }


        public void SetVariableValue(ExpressionVariableData variableValue)
        {
            expressionEvaluationEnvironment.SetVariableValue(variableValue);
        }


        public object EvaluateVariableValue(string variableName)
        {
            try
            {
                // A JValue is a leaf with no members. It must be checked before the JToken branch
                // because JValue derives from JToken and would otherwise be indexed by name.
                if (referenceObject is JValue)
                {
                    return null;
                }
                // A hit that is a leaf is unwrapped to its raw value, while objects and arrays are
                // returned as tokens so that a further '.b' can index them again. A miss falls
                // through to reflection on the token's own type.
                if (referenceObject is JToken jToken && (jToken = jToken[variableName]) != null)
                {
                    return jToken is JValue jValue ? jValue.Value : jToken;
                }
                // Only names the object lists as dynamic members go through the binder; all others
                // fall back to reflection.
                if (referenceObject is DynamicObject @do && @do.GetDynamicMemberNames().Contains(variableName))
                {
                    // Builds the same get-member operation that C# code would use to read the
                    // member from a dynamic value, then runs it through a call site.
                    var memberGetter = Microsoft.CSharp.RuntimeBinder.Binder.GetMember(Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.None, variableName, referenceObject.GetType(), new[] { Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.None, null) });
                    var callSite = System.Runtime.CompilerServices.CallSite<Func<System.Runtime.CompilerServices.CallSite, object, object>>.Create(memberGetter);
                    return callSite.Target(callSite, referenceObject);
                }
                else
                {
                    // When the reference object is itself a Type, that type is searched, so static
                    // members can be read, for example 'SomeType.StaticProperty'.
                    var type = referenceObject as Type ?? referenceObject.GetType();
                    var property = type.GetProperty(variableName);
                    if (property != null)
                    {
                        return property.GetValue(referenceObject, null);
                    }
                    else
                    {
                        var field = type.GetField(variableName);
                        if (field != null)
                        {
                            return field.GetValue(referenceObject);
                        }
                    }
                }
                throw new Exception($"Unable to find property/field '{variableName}' of type '{referenceObject.GetType()}'");
            }
            catch (Exception exception)
            {
                // Every failure, including the not-found case above, is rethrown with the member
                // name, the object's type and its text. VariableExpression then wraps it as an
                // ExpressionEvaluationException.
                throw new Exception($"While getting property '{variableName}' of {referenceObject.GetType()}: {referenceObject}. {exception.Message}");
            }
        }


        public object EvaluateFunctionValue(Expression expression, string functionName, object[] parameterValues)
        {
            // Function calls after a dot are evaluated through
            // FunctionReferenceExpressionEvaluationEnvironment by ReferenceOperatorExpression,
            // never through this environment.
            throw new NotSupportedException();
        }


        public object ReturnEvaluationResult(Expression expression, object result)
        {
            return result;
        }

        #endregion
    }
}
