/*
 * Evaluation environment that wraps another one and answers function calls made by a single owner
 * expression by calling a public method, found by reflection, on a reference object. Calls from
 * other expressions, variable access, assignment and the list of variable names go to the wrapped
 * environment, and the context is copied from it at construction. When the target is a remoting
 * transparent proxy, the call goes through its RealProxy with a minimal call message; otherwise it
 * goes through MethodInfo.Invoke.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using welvanix.core.framework.data.expressions;
using welvanix.core.framework.interfaces.expressions;

namespace welvanix.core.framework.services.expressions.engine
{
    internal sealed class FunctionReferenceExpressionEvaluationEnvironment : IExpressionEvaluationEnvironment
    {
        private readonly IExpressionEvaluationEnvironment expressionEvaluationEnvironment;
        private readonly Expression ownerExpression;
        private readonly object referenceObject;
        private readonly Type referenceType;

        public FunctionReferenceExpressionEvaluationEnvironment(object referenceObject, Type referenceType, IExpressionEvaluationEnvironment expressionEvaluationEnvironment, Expression ownerExpression)
        {
            this.Context = expressionEvaluationEnvironment.Context;
            this.referenceObject = referenceObject;
            this.referenceType = referenceType;
            this.expressionEvaluationEnvironment = expressionEvaluationEnvironment;
            this.ownerExpression = ownerExpression;
        }

        public ServiceManager Context { get; }

        public string[] GetVariableNames()
        {
            return this.expressionEvaluationEnvironment.GetVariableNames();
        }

        public void SetVariableValue(ExpressionVariableData variableValue)
        {
            this.expressionEvaluationEnvironment.SetVariableValue(variableValue);
        }

        public object EvaluateVariableValue(string variableName)
        {
            return this.expressionEvaluationEnvironment.EvaluateVariableValue(variableName);
        }

        public object EvaluateFunctionValue(Expression expression, string functionName, object[] parameterValues)
        {
            // Reference identity, not equality, decides whether a call belongs to the owner
            // expression; calls from any other node fall through to the wrapped environment.
            if (ReferenceEquals(expression, ownerExpression))
            {
                var method = getMethodByParameters(this.referenceType, functionName, parameterValues);
                if (method == null)
                {
                    // The message lists the argument values and prints null ones as "null", for
                    // example Method 'T.Sum(1, null)' is not defined.
                    throw new Exception("Method '" + this.referenceType.Name + "." + functionName + "(" + string.Join(", ", parameterValues.Select(p => p == null ? "null" : p.ToString()).ToArray()) + ")' is not defined");
                }
                try
                {
                    if (RemotingServices.IsTransparentProxy(this.referenceObject))
                    {
                        RealProxy proxy = RemotingServices.GetRealProxy(this.referenceObject);
                        if (proxy != null)
                        {
                            // Only MethodBase and InArgs of the message carry data; the returned
                            // message reports a failure through its Exception property, which is
                            // thrown here.
                            var returnMessage = (ReturnMessage)proxy.Invoke(new FunctionMethodCallMessage(method, parameterValues));
                            if (returnMessage.Exception != null)
                            {
                                throw returnMessage.Exception;
                            }
                            return returnMessage.ReturnValue;
                        }
                    }
                    return method.Invoke(this.referenceObject, parameterValues);
                }
                catch (Exception e)
                {
                    // Every failure of the call, including the proxy exception thrown above, is
                    // replaced by a plain Exception that names the method and arguments and keeps
                    // only the cause's message text.
                    throw new Exception("Error while invoking " + referenceType.Name + "." + method.Name + "(" + string.Join(", ", parameterValues.Select(p => p == null ? "null" : p.ToString()).ToArray()) + "). " + e.Message);
                }
            }
            return this.expressionEvaluationEnvironment.EvaluateFunctionValue(expression, functionName, parameterValues);
        }


        /// <summary>
        /// Minimal IMethodCallMessage for RealProxy.Invoke: MethodBase and InArgs hold the call,
        /// and every other member returns null, 0 or false.
        /// </summary>
        private sealed class FunctionMethodCallMessage : IMethodCallMessage
        {
            public FunctionMethodCallMessage(MethodInfo method, object[] inArgs)
            {
                MethodBase = method;
                InArgs = inArgs;
            }

            public IDictionary Properties { get { return null; } }

            public string GetArgName(int index)
            {
                return null;
            }

            public object GetArg(int argNum)
            {
                return null;
            }

            public string Uri { get { return null; } }
            public string MethodName { get { return null; } }
            public string TypeName { get { return null; } }
            public object MethodSignature { get { return null; } }
            public int ArgCount { get { return 0; } }
            public object[] Args { get { return null; } }
            public bool HasVarArgs { get { return false; } }
            public LogicalCallContext LogicalCallContext { get { return null; } }

            public MethodBase MethodBase { get; }

            public string GetInArgName(int index)
            {
                return null;
            }

            public object GetInArg(int argNum)
            {
                return null;
            }
            
            public int InArgCount { get { return 0; } }
            public object[] InArgs { get; }
        }

        /// <summary>
        /// This environment passes results back unchanged.
        /// </summary>
        public object ReturnEvaluationResult(Expression expression, object result)
        {
            return result;
        }

        /// <summary>
        /// When every argument is non-null, Type.GetMethod picks a public method for the arguments'
        /// runtime types. If any argument is null, the public methods of the type and of its
        /// interfaces are scanned, and the first with the right name and count whose parameters
        /// accept each non-null argument is returned; a null argument accepts any parameter. For
        /// ("a", null) and M(string, object), the string matches exactly and the null is skipped,
        /// so M is chosen.
        /// </summary>
        private MethodInfo getMethodByParameters(Type type, string methodName, object[] parameters)
        {
            if (parameters.All(p => p != null))
            {
                var parameterTypes = parameters.Select(parameter => parameter.GetType()).ToArray();
                return type.GetMethod(methodName, parameterTypes);
            }

            var methods = new List<MethodInfo>(type.GetMethods());
            foreach (var theInterface in type.GetInterfaces())
            {
                methods.AddRange(theInterface.GetMethods());
            }
            foreach (var method in methods)
            {
                if (method.Name == methodName && method.GetParameters().Length == parameters.Length)
                {
                    bool applicable = true;

                    var parameterTypes = method.GetParameters().Select(pi => pi.ParameterType).ToArray();
                    for (var i = 0; i < parameterTypes.Length; i++)
                    {
                        if (parameters[i] != null && !isValidParameterType(parameters[i].GetType(), parameterTypes[i]))
                        {
                            applicable = false;
                        }
                    }
                    if (applicable)
                    {
                        return method;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// A parameter accepts an argument of exactly its type, of a type that implements it, or of
        /// a derived type; no numeric conversion is considered, so an int argument does not match a
        /// long parameter.
        /// </summary>
        private bool isValidParameterType(Type type, Type parameterType)
        {
            var validTypes = type.GetInterfaces().ToList();
            validTypes.AddRange(getAllBaseTypes(type));

            return type == parameterType || validTypes.Contains(parameterType);
        }

        /// <summary>
        /// Collects the base types up to and including object, leaving out the type itself:
        /// ArgumentException yields SystemException, Exception and object, and object yields
        /// nothing.
        /// </summary>
        private IEnumerable<Type> getAllBaseTypes(Type type)
        {

            if (type == typeof(object))
            {
                return new Type[] { };
            }
            var result = new List<Type> {type.BaseType};
            result.AddRange(getAllBaseTypes(type.BaseType));
            return result;
        }
    }
}
