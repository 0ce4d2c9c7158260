/*
 * Ciphers and deciphers data with caller-supplied key material. Byte overloads work on a whole
 * array or on a range given by startIndex and length, while string overloads take a string key.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.security
{
   [SuppressTracing]
   public interface ICipher : IFeature
   {
      byte[] CipherBytes(byte[] keyBytes, byte[] dataBytes, int startIndex, int length);
      byte[] DecipherBytes(byte[] keyBytes, byte[] dataBytes, int startIndex, int length);
      byte[] CipherBytes(byte[] keyBytes, byte[] dataBytes);
      byte[] DecipherBytes(byte[] keyBytes, byte[] dataBytes);
      string CipherString(string key, string data);
      string DecipherString(string key, string data);
   }
}
