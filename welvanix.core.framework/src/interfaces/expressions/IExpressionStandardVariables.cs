/*
 * Sets standard variables by path name with string values, and returns all of them as a dictionary
 * of objects.
 */
using System.Collections.Generic;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.expressions
{
    public interface IExpressionStandardVariables : IFeature
    {
        void SetStandardVariable(string variablePathName, string variableValue);
        IDictionary<string, object> GetStandardVariables();
   }
}
