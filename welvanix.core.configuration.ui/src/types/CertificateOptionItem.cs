/*
 * A certificate list entry with no certificate, carrying only a name and a ReuseIfPossible flag.
 */
namespace welvanix.core.configuration.ui.types
{
    public sealed class CertificateOptionItem : CertificateItemBase
    {
        public CertificateOptionItem(string name, bool reuseIfPossible = false) : base(name, null)
        {
            ReuseIfPossible = reuseIfPossible;
        }

        public bool ReuseIfPossible { get; }
    }
}
