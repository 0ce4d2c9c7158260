/*
 * Exposes three settings (a binding port, a binding certificate and an install switch) and turns
 * them into an IIS application pool and a certificate-bound site that serves the web folder next
 * to the program's directory. getIisIntegration reads the current state through IisManager into an
 * IisSettings snapshot. applyIisIntegration writes changes, and TestAndSaveConfiguration calls it
 * only when the requested port or certificate differs from what is bound now. Certificates from
 * the My and WebHosting stores are cached by thumbprint in availableCertificates; Activate fills
 * that cache, and creating a self-signed certificate refreshes it. The certificate setting takes
 * either a thumbprint from that cache or one of the keywords auto and new.
 */
using System.Data;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using welvanix.core.configuration.data;
using welvanix.core.configuration.iis.enums;
using welvanix.core.configuration.iis.extensions;
using welvanix.core.configuration.iis.services;
using welvanix.core.configuration.interfaces;
using welvanix.core.configuration.services;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.extensions;
using Microsoft.Web.Administration;
// ReSharper disable StringLiteralWrongEquality

namespace welvanix.core.configuration.iis.services;

public sealed class IisConfigurationService
    : UnitConfigurationService, IConfigurationIis
{
    public const string UnitName = "IIS-Configuration";
    public const string PortParameterName = "iis.port";
    public const string CertificateParameterName = "iis.certificate";
    public const string InstallParameterName = "iis.install";


    public const string CaroApplicationPoolName = "CARO AppPool";
    public const string CaroSiteName = "CARO Suite";
    public const string CaroCertificateName = "CARO-Suite (self-signed)";
    /// <summary>
    /// Keywords the certificate setting accepts in place of a thumbprint; GetSummary and
    /// TestAndSaveConfiguration compare them case-insensitively, so AUTO also selects the auto
    /// option.
    /// </summary>
    private const string CaroCertificateOptionAuto = "auto";
    private const string CaroCertificateOptionNew = "new";

    // --------------------------------------------------------------------------------------------
    //
    // --------------------------------------------------------------------------------------------

    [InjectedService(RunLevel.Activate)]
    private IConfigurationCertificates? certificatesSvc;

    // --------------------------------------------------------------------------------------------
    //
    // --------------------------------------------------------------------------------------------

    private readonly Dictionary<string, X509Certificate2> availableCertificates = new();

    // --------------------------------------------------------------------------------------------
    //
    // --------------------------------------------------------------------------------------------

    private static readonly string WebClientPath = GetWebClientPath();

    // --------------------------------------------------------------------------------------------
    //
    // --------------------------------------------------------------------------------------------

    public IisConfigurationService()
    {
        // Built before Activate runs, while availableCertificates is still empty, so the
        // certificate description at first lists only the auto and new options until
        // updateAvailableCertificates rewrites it.
        Parameters = new()
        {
            {
                PortParameterName, new ConfigurationParameterData
                {
                    Name = PortParameterName,
                    Label = "IIS Binding Port".ToLanguageString(),
                    Description = "Port to which the IIS CARO AppPool and Suite is bound.".ToLanguageString(),
                    HideInputValue = false,
                    DataType = typeof(int?),
                    Validator = (value, _) =>
                    {
                        // Convert.ToInt32 takes a boxed int or a numeric string, but throws on
                        // text such as "abc", and that exception is not caught inside this
                        // validator.
                        var port = Convert.ToInt32(value);
                        // Accepts 1 through 65534; 0, negatives and 65535 are rejected. A null
                        // (or empty) value converts to 0 and is rejected as well.
                        return (port <= 0 || port >= 65535) ? "Not valid port".ToLanguageString() : null;
                    },
                    ConvertFromString = value => String.IsNullOrEmpty(value) ? default(int?) : Convert.ToInt32(value),
                    ConvertToString = value =>
                    {
                        if (value == null)
                            return null;

                        return value.ToString();
                    }
                }
            },
            {
                CertificateParameterName, new ConfigurationParameterData
                {
                    Name = CertificateParameterName,
                    Label = "IIS Binding Certificate".ToLanguageString(),
                    Description = "Certificate withs which the IIS CARO AppPool and Suite is bound.\n\n{0}".ToLanguageString(
                        getCertificateOptionsString()),
                    HideInputValue = false,
                    DataType = typeof(string),
                    Validator = (value, _) =>
                    {
                        // A value that is not a string makes the cast throw InvalidCastException,
                        // and that message is returned as the validation error instead of
                        // propagating.
                        try
                        {
                            // Null, empty and whitespace-only text fails. Any other text passes,
                            // even if it matches no cached thumbprint, because the lookup only
                            // happens when saving.
                            return string.IsNullOrWhiteSpace((string)value) ? "Not valid certificate.".ToLanguageString() : null;
                        }
                        catch (Exception ex)
                        {
                            return ex.Message.ToLanguageString();
                        }
                    },
                    ConvertFromString = value => value?.Trim(),
                    ConvertToString = value =>
                    {
                        if (value == null)
                            return null;

                        return value.ToString()?.Trim();
                    }
                }
            },
            {
                InstallParameterName, new ConfigurationParameterData
                {
                    Name = InstallParameterName,
                    Label = "Setup CARO Suite".ToLanguageString(),
                    Description = "Creates the required IIS CARO AppPool/Suite.".ToLanguageString(),
                    HideInputValue = false,
                    DataType = typeof(bool),
                    Validator = (value, _) =>
                    {
                        // No validation; ConvertFromString decides the bool, accepting "1", "y"
                        // (exact case), and "true" or "yes" in any case, so for example "Y" or
                        // "no" become false.
                        return null;
                    },
                    ConvertFromString = value => value == "1" || value == "y" || string.Equals(value, true.ToString(), StringComparison.OrdinalIgnoreCase) || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase),
                    ConvertToString = value => value.ToString()
                }
            }
        };
    }

    // --------------------------------------------------------------------------------------------
    //
    // --------------------------------------------------------------------------------------------

    protected override void Activate()
    {
        // The base activation runs first, then the certificate cache and the numbered option text
        // in the certificate description are rebuilt from the stores.
        base.Activate();

        // Update available certificates collection.
        //
        updateAvailableCertificates();
    }

    // --------------------------------------------------------------------------------------------
    //
    // --------------------------------------------------------------------------------------------

    public override int Order => 50;
    public override string Name => UnitName;
    public override Dictionary<string, ConfigurationParameterData> Parameters { get; }

    // --------------------------------------------------------------------------------------------
    //
    // --------------------------------------------------------------------------------------------

    public override Dictionary<string, object?> CreateDefaultConfiguration()
    {
        // Proposes settings from what IIS has now: the bound port, or 443 when none is bound, no
        // certificate, and install set only when the site is already fully running.
        try
        {
            var iisSettings = getIisIntegration();

            var port = iisSettings.Port ?? 443;
            // Example: nothing bound, site NotInstalled and another process listening on 443 gives
            // a proposed port of 21443. An already installed site keeps 443 even though the port
            // is in use.
            if (port == 443 &&
                IsPortInUse(443) &&
                (iisSettings.SiteInstallState == SiteInstallState.NotInstalled || iisSettings.SiteInstallState == SiteInstallState.Unknown))
            {
                // If we're not fully installed yet and the port is currently in use, we'll suggest
                // an alternative port instead.
                //
                port = 21443;
            }

            // Same six conditions as IisSettings.IsInstalled, so a stopped pool or site, or a
            // missing certificate or port binding, proposes false.
            var install = iisSettings.AppPoolInstallState == AppPoolInstallState.Installed &&
                          iisSettings.AppPoolExecutionState == ExecutionState.Started &&
                          iisSettings.SiteInstallState == SiteInstallState.Installed &&
                          iisSettings.SiteExecutionState == ExecutionState.Started &&
                          iisSettings.Certificate != null &&
                          iisSettings.Port != null;

            return new Dictionary<string, object?>
            {
                { PortParameterName, port },
                { CertificateParameterName, null },
                { InstallParameterName, install }
            };
        }
        catch
        {
            // Any failure while reading IIS falls back to port 443 with installation off, without
            // checking whether the port is in use.
            return new Dictionary<string, object?>
            {
                { PortParameterName, 443 },
                { CertificateParameterName, null },
                { InstallParameterName, false }
            };
        }
    }

    // --------------------------------------------------------------------------------------------
    //
    // --------------------------------------------------------------------------------------------

    public override Dictionary<string, object?> LoadCurrentConfiguration()
    {
        // Reports the live IIS state rather than saved input: the certificate as its thumbprint
        // and the install flag as IisSettings.IsInstalled.
        try
        {
            var iisSettings = getIisIntegration();

            return new Dictionary<string, object?>
            {
                { PortParameterName, iisSettings.Port },
                { CertificateParameterName, iisSettings.Certificate?.Thumbprint },
                { InstallParameterName, iisSettings.IsInstalled }
            };
        }
        catch (Exception ex)
        {
            // On failure the result is empty, so indexing it by parameter name throws
            // KeyNotFoundException; TestCurrentConfiguration turns that into a message for each
            // parameter.
            LogError("Failed to load IIS configuration: {0}", ex.Message);

            return new Dictionary<string, object?>
            {
            };
        }
    }

    // --------------------------------------------------------------------------------------------
    //
    // --------------------------------------------------------------------------------------------

    public override SummaryData[] GetSummary(Dictionary<string, object?> configuration)
    {
        // Throws KeyNotFoundException if any of the three parameter keys is missing, and the
        // install entry has to be a non-null bool for the cast further down.
        var certificateThumbprint = ((string?)configuration[CertificateParameterName])?.Trim();
        X509Certificate2? certificate = null;

        // For auto and new, the summary shows the certificate IIS has bound now, not the one
        // saving would pick or create; if reading IIS fails, the keyword itself is displayed.
        if (string.Equals(CaroCertificateOptionAuto, certificateThumbprint, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(CaroCertificateOptionNew, certificateThumbprint, StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                certificate = getIisIntegration().Certificate;
            }
            catch
            {
                // ignore
            }
        }
        else if (certificateThumbprint != null)
        {
            // Lookup uses the exact, case-sensitive key under which the cache stores Thumbprint;
            // an unknown thumbprint leaves certificate null, so the raw text is displayed.
            availableCertificates.TryGetValue(certificateThumbprint, out certificate);
        }

        return new[]
        {
            new SummaryData
            {
                Name = "IIS Binding Port".ToLanguageString(),
                Value = (configuration[PortParameterName]?.ToString()).ToLanguageString()
            },
            new SummaryData
            {
                Name = "IIS Binding Certificate".ToLanguageString(),
                Value = (certificate != null ? getCertificateInfoString(certificate) : certificateThumbprint).ToLanguageString()
            },
            new SummaryData
            {
                Name = "Install Configuration :".ToLanguageString(),
                Value = ((bool)configuration[InstallParameterName])
                    ? "Yes".ToLanguageString()
                    : "No".ToLanguageString()
            }
        };
    }

    // --------------------------------------------------------------------------------------------
    //
    // --------------------------------------------------------------------------------------------

    public override bool AreConfigurationsEqual(Dictionary<string, object?> config1, Dictionary<string, object?> config2)
    {
        // Only the port and certificate text are compared; the install flag is ignored. The
        // strings compare by value and case-sensitively, so "auto" and "AUTO" count as different.
        return config1.ContainsKey(PortParameterName) &&
               config1.ContainsKey(CertificateParameterName) &&
               config2.ContainsKey(PortParameterName) &&
               (int?)config1[PortParameterName] == (int?)config2[PortParameterName] &&
               (string?)config1[CertificateParameterName] == (string?)config2[CertificateParameterName];
    }

    // --------------------------------------------------------------------------------------------
    //
    // --------------------------------------------------------------------------------------------

    public override Dictionary<string, LanguageStringData?> TestCurrentConfiguration(Action<TimeSpan> testProgress)
    {
        // Checks the live IIS state, not pending input. A missing port binding, a missing
        // certificate binding or an incomplete install each yields a message for its parameter,
        // and null means that check passed.
        try
        {
            // If loading failed, the empty dictionary makes the indexing below throw
            // KeyNotFoundException, and the catch reports that one message for all three
            // parameters.
            var configuration = LoadCurrentConfiguration();

            return new Dictionary<string, LanguageStringData?>
            {
                { PortParameterName, configuration[PortParameterName] == null ? "No port configured".ToLanguageString() : null },
                { CertificateParameterName, configuration[CertificateParameterName] == null ? "No certificate set.".ToLanguageString() : null },
                { InstallParameterName, !(bool)configuration[InstallParameterName] ? "CARO Web Client not installed or invalid.".ToLanguageString() : null }
            };
        }
        catch (Exception ex)
        {
            return new Dictionary<string, LanguageStringData?>
            {
                { PortParameterName, ex.Message.ToLanguageString() },
                { CertificateParameterName, ex.Message.ToLanguageString() },
                { InstallParameterName, ex.Message.ToLanguageString() }
            };
        }
    }

    // --------------------------------------------------------------------------------------------
    //
    // --------------------------------------------------------------------------------------------

    public override Dictionary<string, LanguageStringData?> TestAndSaveConfiguration(Dictionary<string, object?> configuration, Action<TimeSpan> testProgress)
    {
        // With install off, IIS is not touched at all and the result is just the current-state
        // test.
        try
        {
            if ((bool)configuration[InstallParameterName])
            {
                var iisSettings = getIisIntegration();

                var newPort = configuration[PortParameterName] == null ? default(int?) : Convert.ToInt32(configuration[PortParameterName]);
                var newCertificateThumbprint = ((string?)configuration[CertificateParameterName])?.Trim();
                X509Certificate2? newCertificate = null;

                var requestsChange = true;
                // requestsChange starts true. It is cleared when the port or certificate text is
                // missing, when no certificate can be resolved, or when an installed site already
                // has this exact port and thumbprint.
                if (!newPort.HasValue || newCertificateThumbprint == null)
                {
                    requestsChange = false;
                }
                else if (string.Equals(newCertificateThumbprint, CaroCertificateOptionAuto, StringComparison.OrdinalIgnoreCase))
                {
                    // auto reuses the currently valid cached certificate with the CARO friendly
                    // name that expires last, and creates a new self-signed one only when no such
                    // certificate exists.
                    newCertificate = FindMostRecentIisCertificateByName(CaroCertificateName) ?? CreateSelfSignedIisCertificate();
                }
                else if (string.Equals(newCertificateThumbprint, CaroCertificateOptionNew, StringComparison.OrdinalIgnoreCase))
                {
                    // new always creates and stores a fresh certificate, and its new thumbprint
                    // never matches the bound one, so the site is always reapplied.
                    newCertificate = CreateSelfSignedIisCertificate();
                }
                else
                {
                    // Only certificates cached from the My and WebHosting stores can be chosen by
                    // thumbprint; an unknown thumbprint leaves newCertificate null and nothing is
                    // applied.
                    availableCertificates.TryGetValue(newCertificateThumbprint, out newCertificate);
                }

                if (newCertificate == null)
                {
                    requestsChange = false;
                }
                else if (iisSettings.IsInstalled)
                {
                    // Example: with the site running on 443 with certificate A, a request for 443
                    // with A changes nothing, while 21443 with A, or 443 with B, reapplies. When
                    // the site is not fully installed, any resolved request is applied.
                    if (newPort == iisSettings.Port && newCertificate.Thumbprint == iisSettings.Certificate?.Thumbprint)
                        requestsChange = false;
                }

                if (requestsChange)
                {
                    // The ! operators hold because requestsChange can still be true only when
                    // newPort has a value and newCertificate was resolved.
                    applyIisIntegration(WebClientPath, newPort!.Value, newCertificate!);
                }
            }

            //
            // Important!
            // The new query state will unfortunately still be outdated inside the current session due to lazy
            // property getters in IIS being made to determine the current values.
            //

            return TestCurrentConfiguration(testProgress);
        }
        catch (Exception ex)
        {
            LogError(ex.Message);

            return new Dictionary<string, LanguageStringData?>
            {
                { PortParameterName, ex.Message.ToLanguageString() },
                { CertificateParameterName, ex.Message.ToLanguageString() },
                { InstallParameterName, ex.Message.ToLanguageString() }
            };
        }
    }

    // --------------------------------------------------------------------------------------------
    //
    // --------------------------------------------------------------------------------------------

    private void updateAvailableCertificates()
    {
        // Cleared first so certificates removed from the stores drop out. A thumbprint that comes
        // back from both stores is kept once.
        availableCertificates.Clear();

        //
        // Get all suitable certificates from the available stores.
        //

        foreach (var certificate in getAvailableCertificates())
        {
            // Certificates without a thumbprint are skipped, because the thumbprint is both the
            // cache key and the text used to select a certificate.
            if(string.IsNullOrEmpty(certificate.Thumbprint))
                continue;

            // My is read before WebHosting, so for a thumbprint found in both stores the
            // WebHosting instance is the one kept.
            availableCertificates[certificate.Thumbprint] = certificate;
        }

        //
        // Update certificates parameter description since it contains available certificates in a readable format.
        //

        if (Parameters[CertificateParameterName] != null)
        {
            // Rebuilt here because the constructor produced it while the cache was empty; the
            // numbering follows the cache's current order.
            Parameters[CertificateParameterName].Description = "Certificate withs which the IIS CARO AppPool and Suite is bound.\n\n{0}".ToLanguageString(
                getCertificateOptionsString());
        }
    }

    // --------------------------------------------------------------------------------------------
    //
    // --------------------------------------------------------------------------------------------

    private X509Certificate2[] getAvailableCertificates()
    {
        // ------------------------------------------------------------------------------------
        // Important!
        // Note that the WebHosting store may not exist at all on an early initialization stage.
        // ------------------------------------------------------------------------------------

        var certificates = new List<X509Certificate2>();

        // Each store is read in its own try block, so a failure in one does not lose the
        // certificates from the other. A My failure logs a warning, while a WebHosting failure is
        // only logged at debug level.
        try
        {
            certificates.AddRange(certificatesSvc!.GetCertificatesFromStore(StoreName.My));
        }
        catch(Exception ex)
        {
            LogWarning("Failed to retrieve certificates from My store: {0}", ex.Message);
        }

        // -------------
        // WebHosting
        // -------------

        try
        {
            certificates.AddRange(certificatesSvc!.GetCertificatesFromStore("WebHosting"));
        }
        catch(Exception ex)
        {
            LogDebug("No certificates loaded from WebHosting store. Maybe store is not installed yet: {0}", ex.Message);
        }

        return certificates.ToArray();
    }

    // --------------------------------------------------------------------------------------------
    //
    // --------------------------------------------------------------------------------------------

    public X509Certificate2 CreateSelfSignedIisCertificate()
    {
        // The name passed here is the same one the auto option later searches for among cached
        // certificates by FriendlyName.
        var certificate = certificatesSvc!.CreateSelfSignedCertificate(CaroCertificateName);

        // Root CA has to be trusted by the OS, otherwise the Web Client won't
        // find the required certificate (error code 0x5 Access is denied).
        //
        certificatesSvc!.AddCertificateToStore(certificate, StoreName.Root, StoreLocation.LocalMachine);
        // Also added to the My store that getAvailableCertificates reads, and the cache is then
        // refreshed so the new thumbprint can be looked up and listed as an option.
        certificatesSvc!.AddCertificateToStore(certificate, StoreName.My, StoreLocation.LocalMachine);

        updateAvailableCertificates();

        return certificate;
    }

    // --------------------------------------------------------------------------------------------
    //
    // --------------------------------------------------------------------------------------------

    public X509Certificate2? FindMostRecentIisCertificateByName(string name)
    {
        // Candidates are only certificates valid at this moment by local time whose FriendlyName
        // equals name ignoring case; with none, the result is null.
        var now = DateTime.Now;
        var options = availableCertificates.Values.Where(c =>
            c.NotBefore <= now &&
            c.NotAfter >= now &&
            string.Equals(name, c.FriendlyName, StringComparison.OrdinalIgnoreCase)).ToArray();

        if (options.Length == 0)
        {
            return null;
        }

        // Example: matches expiring in one year and in two years are ordered two-year first, so
        // options[0] is the one expiring last. Ties have no defined order.
        if (options.Length > 1)
        {
            // Sort from most recent to oldest.
            Array.Sort(options, (c1, c2) => c2.NotAfter.CompareTo(c1.NotAfter));
        }

        return options[0];
    }

    // --------------------------------------------------------------------------------------------
    //
    // --------------------------------------------------------------------------------------------

    public static string GetWebClientPath()
    {
        // Example: an assembly located in <root>\bin resolves to <root>\web. This runs once,
        // through the static WebClientPath initializer, so an exception here surfaces as
        // TypeInitializationException on first use of the class.
        var fileInfo = new FileInfo(Assembly.GetExecutingAssembly().Location);

        if (fileInfo.Directory?.Parent == null)
            throw new NoNullAllowedException("Unable to retrieve assembly path.");
        
        return Path.GetFullPath(Path.Combine(fileInfo.Directory.Parent.FullName, "web"));
    }

    // --------------------------------------------------------------------------------------------
    //
    // --------------------------------------------------------------------------------------------

    public bool IsPortInUse(int port)
    {
        // Only TCP sockets listening right now count, on any local address; established
        // connections that use the port do not.
        return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(ep => ep.Port == port);
    }

    // --------------------------------------------------------------------------------------------
    //
    // --------------------------------------------------------------------------------------------

    private IisSettings getIisIntegration()
    {
        // One IisManager is opened and disposed within this call, and every value read refers to
        // the fixed CARO pool and site names.
        using var iisMan = new IisManager(ServiceManager!);

        var appPoolInstallState = iisMan.GetAppPoolInstallState(CaroApplicationPoolName, "v4.0", true);
        var appPoolExecutionState = iisMan.GetAppPoolExecutionState(CaroApplicationPoolName);

        // The site's state is judged against WebClientPath as its expected physical path.
        var siteInstallState = iisMan.GetSiteInstallState(CaroSiteName, WebClientPath);
        var siteExecutionState = iisMan.GetSiteExecutionState(CaroSiteName);

        var certificate = iisMan.GetBindingCertificate(CaroSiteName);
        var port = iisMan.GetBindingPort(CaroSiteName);

        return new IisSettings(appPoolInstallState, appPoolExecutionState, siteInstallState, siteExecutionState, certificate, port);
    }

    // --------------------------------------------------------------------------------------------
    //
    // --------------------------------------------------------------------------------------------

    private void applyIisIntegration(string physicalPath, int bindingPort, X509Certificate2 bindingCertificate)
    {
        // Steps run in this order: the pool is ensured before the site, which is installed with
        // CaroApplicationPoolName as its pool; both are committed, and only then are they started.
        using var iisMan = new IisManager(ServiceManager!);

        // --------------------
        // Application Pool
        // --------------------

        var appPoolInstallState = iisMan.GetAppPoolInstallState(CaroApplicationPoolName, "v4.0", true);
        // An Installed pool is left unchanged, NotInstalled and MisConfigured are repaired, and
        // Unknown throws before the site is touched.
        if (appPoolInstallState == AppPoolInstallState.NotInstalled ||
            appPoolInstallState == AppPoolInstallState.MisConfigured)
        {
            iisMan.InstallOrUpdateAppPool(CaroApplicationPoolName, "v4.0", true);
        }
        else if (appPoolInstallState != AppPoolInstallState.Installed)
        {
            throw new ArgumentOutOfRangeException(appPoolInstallState.ToString(), "Not supported value.");
        }

        // --------------------
        // Site
        // --------------------

        var siteInstallState = iisMan.GetSiteInstallState(CaroSiteName, physicalPath);
        // Every state except Unknown leads to InstallOrUpdateSite, so an already installed site is
        // still rewritten with the requested port and certificate.
        if (siteInstallState == SiteInstallState.NotInstalled ||
            siteInstallState == SiteInstallState.MisConfigured ||
            siteInstallState == SiteInstallState.BindingMismatch ||
            siteInstallState == SiteInstallState.Installed)
        {
            iisMan.InstallOrUpdateSite(CaroApplicationPoolName, CaroSiteName, physicalPath, bindingPort, bindingCertificate);
        }
        else
        {
            // Reached only for Unknown, before any change is committed.
            throw new ArgumentOutOfRangeException();
        }

        //
        // Check if we need to commit changes.
        //

        iisMan.CommitChanges();

        //
        // Start application pool and site if they're not running.
        //

        var appPoolExecutionState = iisMan.GetAppPoolExecutionState(CaroApplicationPoolName);
        // Only a Stopped or Stopping pool is started; Starting, Started and Unknown are left as
        // they are.
        if (appPoolExecutionState == ExecutionState.Stopped || appPoolExecutionState == ExecutionState.Stopping)
        {
            iisMan.StartAppPool(CaroApplicationPoolName);
        }

        var siteExecutionState = iisMan.GetSiteExecutionState(CaroSiteName);
        // The same rule applies to the site: StartSite is skipped unless the site is Stopped or
        // Stopping.
        if (siteExecutionState != ExecutionState.Stopped && siteExecutionState != ExecutionState.Stopping)
            return;

        iisMan.StartSite(CaroSiteName);
    }

    // --------------------------------------------------------------------------------------------
    //
    // --------------------------------------------------------------------------------------------

    private string getCertificateOptionsString()
    {
        // Builds the numbered choice list shown in the certificate description: cached
        // certificates first, then the auto and new options.
        var sb = new StringBuilder();

        var index = 0;
        if (availableCertificates.Count == 0)
        {
            sb.AppendLine("No certificate available");
        }
        else
        {
            foreach (var certificate in availableCertificates)
            {
                index += 1;
                sb.AppendLine();
                sb.Append(getCertificateInfoString(certificate.Value, index));
            }
        }

        // Example: with two cached certificates they are numbered 1) and 2), auto is 3) and new is
        // 4); with none, auto is 1) and new is 2).
        index += 1;
        sb.AppendLine();
        // U+00A0 is a non-breaking space, so a display that wraps text keeps each option line
        // together.
        sb.AppendLine($"{index}) Automatic select or create self-signed certificate".Replace(" ", "\u00A0"));
        sb.AppendLine("Type 'auto' to use this option.".Replace(" ", "\u00A0"));

        index += 1;
        sb.AppendLine();
        sb.AppendLine($"{index}) Create a new self-signed certificate ".Replace(" ", "\u00A0"));
        sb.AppendLine("Type 'new' to use this option.".Replace(" ", "\u00A0"));

        return sb.ToString();
    }

    // --------------------------------------------------------------------------------------------
    //
    // --------------------------------------------------------------------------------------------

    private string getCertificateInfoString(X509Certificate2 certificate, int? index = null)
    {
        // Returns a multi-line block with the name, subject, issuer, validity dates, any validity
        // warning and the thumbprint, with "index) " put before the name when an index is given.
        var sb = new StringBuilder();

        var subject = certificate.Subject;
        // Only a leading CN= is removed and later parts stay, so "CN=host, O=Org" becomes "host,
        // O=Org".
        if (subject.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
            subject = subject.Remove(0, 3);

        var issuer = certificate.Issuer;
        if (issuer.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
            issuer = issuer.Remove(0, 3);

        // Falls back to the stripped subject when the certificate has no friendly name.
        var friendlyName = string.IsNullOrWhiteSpace(certificate.FriendlyName)
            ? subject
            : certificate.FriendlyName.Trim();

        sb.AppendLine((index.HasValue ? $"{index}) {friendlyName}" : friendlyName ?? "").Replace(" ", "\u00A0"));
        sb.AppendLine(("Subject: " + subject).Replace(" ", "\u00A0"));
        sb.AppendLine(("Issuer: " + issuer).Replace(" ", "\u00A0"));
        sb.AppendLine(("Valid from: " + certificate.NotBefore.ToLongDateString()).Replace(" ", "\u00A0"));
        sb.AppendLine(("Valid until: " + certificate.NotAfter.ToLongDateString()).Replace(" ", "\u00A0"));

        var now = DateTime.Now;

        // Both checks use local time, as FindMostRecentIisCertificateByName does, so a certificate
        // flagged here is one that auto never picks.
        if (now < certificate.NotBefore)
        {
            sb.AppendLine("NOTE: This certificate is not yet valid!".Replace(" ", "\u00A0"));
        }

        if (now > certificate.NotAfter)
        {
            sb.AppendLine("NOTE: This certificate has expired!".Replace(" ", "\u00A0"));
        }

        sb.AppendLine(("Thumbprint: " + certificate.Thumbprint).Replace(" ", "\u00A0"));

        return sb.ToString();
    }
}
