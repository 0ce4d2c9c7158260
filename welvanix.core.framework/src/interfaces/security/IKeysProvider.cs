/*
 * Returns a key string looked up by name.
 */
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.security
{
   public interface IKeysProvider : IFeature
   {
      string GetKey(string name);
   }
}
