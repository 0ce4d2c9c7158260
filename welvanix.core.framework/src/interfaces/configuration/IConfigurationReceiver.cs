/*
 * Accepts a configuration given as a single string.
 */
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.configuration
{
    public interface IConfigurationReceiver
    {
        void LoadConfiguration(string configuration);
   }
}
