/*
 * Feature contract that evaluates expression text to a typed result, either from variable values
 * and named functions or inside a given environment. It also evaluates LINQ expression trees and
 * an object's property values.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using welvanix.core.framework.data.expressions;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.expressions
{
    public interface IExpressionEvaluator : IFeature
    {
        /// <summary>
        /// Each function receives the evaluation environment and its argument values and returns an
        /// object.
        /// </summary>
        T Evaluate<T>(string expressionText, ExpressionVariableData[] variableValues = null, Dictionary<string, Func<IExpressionEvaluationEnvironment, object[], object>> functions = null);
        T Evaluate<T>(string expressionText, IExpressionEvaluationEnvironment evaluationEnvironment);
        /// <summary>
        /// This is a System.Linq.Expressions lambda tree over one parameter, not expression text.
        /// </summary>
        TResult Evaluate<TParameter, TResult>(TParameter parameter, Expression<Func<TParameter, TResult>> expression);

        T EvaluatePropertyValues<T>(T obj, IExpressionEvaluationEnvironment evaluationEnvironment);
    }
}
