/*
 * Reads configuration loaded through LoadConfiguration by value path: child names under a path,
 * single values or arrays with defaults, and the configuration as JSON.
 */
using System;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.configuration
{
    public interface IConfigurationHandler : IConfigurationReceiver
    {
        string[] GetValuePathChildrenNames(string valuePath);
        
        T GetValue<T>(string valuePath, T defaultValue);

        /// <summary>
        /// The IComparable constraint allows the value to be compared against minValue and
        /// maxValue.
        /// </summary>
        T GetValue<T>(string valuePath, T defaultValue, T minValue, T maxValue) where T : IComparable;

        T[] GetValues<T>(string valuePath, T[] defaultValue);

        string ConvertConfigurationToJson(string root = null);
   }
}
