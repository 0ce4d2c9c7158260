/*
 * Marks objects carrying a readable and writable Signature string.
 */
namespace welvanix.core.framework.interfaces.security
{
   public interface ISignedDocument
   {
      string Signature { get; set; }
   }
}
