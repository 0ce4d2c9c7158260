/*
 * Produces a byte-array hash of a string value.
 */
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.security
{
   public interface IHashing : IFeature
   {
      byte[] GenerateHash(string value);
   }
}
