/*
 * Common base for certificate list entries; Value defaults to null when only a name is given.
 */
using System.Security.Cryptography.X509Certificates;

namespace welvanix.core.configuration.ui.types
{
    public abstract class CertificateItemBase : ComboBoxItem<X509Certificate2>
    {
        protected CertificateItemBase(string name, X509Certificate2 value = null) : base(name, value)
        {
        }
    }
}
