/*
 * Handles certificates addressed by an integer id: storing public certificates from bytes and
 * private ones from bytes plus a password, returning an X509Certificate2, verifying signed text or
 * signed document content, and encrypting or decrypting strings or byte arrays.
 * GetPublicWebApiCertificate returns its certificate as a string.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.interfaces.services;
using System.Security.Cryptography.X509Certificates;

namespace welvanix.core.framework.interfaces.security
{
   /// <summary>
   /// Marked SuppressTracing, like ICipher, IObjectSerializer, IThreadChain, IThreadCreator and
   /// IService.ConstructInstance.
   /// </summary>
   [SuppressTracing]
   public interface ICertificates : IFeature
   {
      bool VerifySignedText(string signedText, byte[] signatureBytes, int certificateId);

      bool VerifySignedDocumentContent(string signedDocumentContent, int certificateId);

      string GetPublicWebApiCertificate();

      X509Certificate2 GetCertificate(int certificateId);

      void SetPublicCertificate(byte[] certificateContent, int certificateId);

      void SetPrivateCertificate(byte[] certificateContent, string password, int certificateId);

      string Encrypt(string data, int certificateId);

      byte[] Encrypt(byte[] data, int certificateId);

      string Decrypt(string data, int certificateId);

      byte[] Decrypt(byte[] data, int certificateId);
   }
}
