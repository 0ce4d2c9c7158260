/*
 * Settable command line arguments, plus a lookup of a named parameter's value with a default.
 */
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.environment
{
    public interface ICommandLine : IFeature
    {
        string[] Arguments { get; set; }

        string GetParameterValue(string parameterName, string defaultValue);
    }
}
