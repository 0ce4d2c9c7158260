using System.Security.Cryptography.X509Certificates;

namespace welvanix.core.configuration.iis.ui.types;

/// <summary>
/// What the apply step installs: the site's folder and its binding.
/// </summary>
public sealed class IisConfigurationCheckResultApplyParameter
{
    public X509Certificate2 BindingCertificate { get; set; }
    public int BindingPort { get; set; }
    public string PhysicalPath { get; set; }
}
