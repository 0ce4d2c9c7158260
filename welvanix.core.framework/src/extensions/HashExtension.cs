/*
 * Compares two byte arrays by content. Two nulls are equal, a single null is not, the same
 * instance is equal, and otherwise lengths and then each byte are compared in order.
 */
namespace welvanix.core.framework.extensions
{
    public static class HashExtension
    {
        public static bool Equals(this byte[]? thisHash, byte[]? otherHash)
        {
            if (thisHash == null && otherHash == null) return true;
            if (thisHash == null || otherHash == null) return false;
            if (thisHash == otherHash) return true;
            if (thisHash.Length != otherHash.Length) return false;
            for (int i = 0; i < thisHash.Length; i++)
            {
                if (thisHash[i] != otherHash[i]) return false;
            }
            return true;
        }
    }
}
