/*
 * Wraps a certificate as a list entry whose Name is the converter's display name for it and whose
 * Value is the certificate itself.
 */
using System.Security.Cryptography.X509Certificates;
using welvanix.core.configuration.ui.valueConverters;

namespace welvanix.core.configuration.ui.types
{
    public sealed class CertificateItem : CertificateItemBase
    {
        public CertificateItem(X509Certificate2 certificate) : base(
            name: CertificateToDisplayNameConverter.Convert(certificate),
            certificate)
        {
        }
    }
}
