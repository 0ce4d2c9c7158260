/*
 * Produces a system fingerprint string and verifies a supplied fingerprint string, returning a
 * bool.
 */
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.security
{
   public interface ISystemFingerPrint : IFeature
   {
      string GetSystemFingerPrint();

      bool VerifySystemFingerPrint(string fingerPrint);
   }
}
