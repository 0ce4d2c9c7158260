/*
 * Lets the user bind the web client to an IIS site on a chosen HTTPS port and certificate, and
 * check, apply, remove and open that setup. A check reads the app pool, site, binding and
 * certificate stores on a background task; the result comes back on the UI thread, where it
 * refills the certificate list and presets port and selection. Selection, port and result are
 * dependency properties whose callbacks re-coerce the derived ShowApply, ShowUninstall and
 * ShowEnciphermentHint flags and queue a port check. Apply and remove also run in the background,
 * then start a fresh check, and IsLoading gates every command meanwhile.
 */
using welvanix.core.configuration.extensions;
using welvanix.core.configuration.interfaces;
using welvanix.core.configuration.ui.extensions;
using welvanix.core.configuration.ui.Helpers;
using welvanix.core.configuration.ui.types;
using welvanix.core.configuration.ui.viewModels;
using welvanix.core.configuration.iis.enums;
using welvanix.core.configuration.iis.services;
using welvanix.core.configuration.iis.ui.types;
using welvanix.core.framework.services;
using GalaSoft.MvvmLight.CommandWpf;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Application = System.Windows.Application;
using Cursors = System.Windows.Input.Cursors;

namespace welvanix.core.configuration.iis.ui.viewModels;

public sealed class IisConfigurationViewModel : UnitConfigurationViewModel
{
    /// <summary>
    /// Resolved once, when the type is first used; the same path serves as the expected physical
    /// path when checking and as the path written when applying.
    /// </summary>
    private static readonly string WebClientPath = IisConfigurationService.GetWebClientPath();
    /// <summary>
    /// Backing list of AvailableCertificatesView; each completed check clears and refills it in
    /// place, then refreshes the view so the sorted combo items update.
    /// </summary>
    private readonly List<CertificateItemBase> availableCertificates;
    private readonly IConfigurationIis configurationIis;
    /// <summary>
    /// Created with checkPort as its callback and 250 as its second argument; port and result
    /// changes hand requests to it through DeferUpdate rather than calling checkPort directly.
    /// </summary>
    private readonly UpdateHelper<object> portChecker;
    /// <summary>
    /// When set, the next completed check selects the certificate with this thumbprint instead of
    /// the one bound to the site, then clears it again.
    /// </summary>
    private string generatedCertificateThumbprint;

    public IisConfigurationViewModel(ServiceManager serviceManager)
        : base(serviceManager, "IIS-Configuration")
    {
        // The IIS feature is fetched once and reused for port checks and certificate lookup or
        // creation.
        configurationIis = serviceManager.GetFeature<IConfigurationIis>(true);
        // Must exist before IisConfigurationResult is first assigned below, since that assignment
        // fires onIisConfigurationResultChanged, which calls portChecker.
        portChecker = new UpdateHelper<object>(checkPort, 250);

        // Commands
        ApplyIisConfigurationCommand = new RelayCommand(applyIisConfigurationExecute, applyIisConfigurationCanExecute);
        RemoveIisConfigurationCommand = new RelayCommand(removeIisConfigurationExecute, removeIisConfigurationCanExecute);
        OpenSiteInBrowserCommand = new RelayCommand(openSiteInBrowserExecute, openSiteInBrowserCanExecute);

        // Computed once, so a host or domain rename is only seen after the view model is
        // recreated.
        HostName = getFullHostName();
        availableCertificates = [];
        AvailableCertificatesView = new ListCollectionView(availableCertificates)
        {
            CustomSort = new CertificateItemComparer(),
        };
        // Placeholder with every state Unknown and no certificates, binding or port, so coerce
        // callbacks and checkPort can read IisConfigurationResult before the first check has
        // returned.
        IisConfigurationResult = new IisConfigurationResult(AppPoolInstallState.Unknown, ExecutionState.Unknown, SiteInstallState.Unknown, ExecutionState.Unknown, null, null, null);

        // Starts the first background check at once; fields and view are ready before this point.
        CheckConfigurationState();
    }

    #region Public Properties

    public ICommand ApplyIisConfigurationCommand { get; }

    public ICommand RemoveIisConfigurationCommand { get; }

    public ICommand OpenSiteInBrowserCommand { get; }

    public string HostName { get; }

    #endregion

    #region Public Dependency Properties

    /// <summary>
    /// Read-only registration; only this class can replace the view, through the private setter
    /// that uses the key.
    /// </summary>
    private static readonly DependencyPropertyKey AvailableCertificatesViewPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(AvailableCertificatesView), typeof(ListCollectionView), typeof(IisConfigurationViewModel), new PropertyMetadata());

    #region Instance Properties

    public static readonly DependencyProperty AvailableCertificatesViewProperty = AvailableCertificatesViewPropertyKey.DependencyProperty;

    public ListCollectionView AvailableCertificatesView
    {
        get => (ListCollectionView) GetValue(AvailableCertificatesViewProperty);
        private set => SetValue(AvailableCertificatesViewPropertyKey, value);
    }

    /// <summary>
    /// Changing the selection re-coerces ShowApply and ShowEnciphermentHint, because both depend on
    /// which item is chosen.
    /// </summary>
    public static readonly DependencyProperty SelectedCertificateProperty =
        DependencyProperty.Register(nameof(SelectedCertificate), typeof(CertificateItemBase), typeof(IisConfigurationViewModel),
            new PropertyMetadata(defaultValue: null, (d, e) => ((IisConfigurationViewModel) d).onSelectedCertificateChanged()));

    public CertificateItemBase SelectedCertificate
    {
        get => (CertificateItemBase) GetValue(SelectedCertificateProperty);
        set => SetValue(SelectedCertificateProperty, value);
    }

    private void onSelectedCertificateChanged()
    {
        CoerceValue(ShowApplyProperty);
        CoerceValue(ShowEnciphermentHintProperty);
    }

    /// <summary>
    /// Defaults to 443; each change re-coerces ShowApply and queues a new port check.
    /// </summary>
    public static readonly DependencyProperty SelectedPortProperty =
        DependencyProperty.Register(nameof(SelectedPort), typeof(int), typeof(IisConfigurationViewModel),
            new PropertyMetadata(443, (d, e) => ((IisConfigurationViewModel) d).onSelectedPortChanged()));

    public int SelectedPort
    {
        get => (int) GetValue(SelectedPortProperty);
        set => SetValue(SelectedPortProperty, value);
    }

    private void onSelectedPortChanged()
    {
        CoerceValue(ShowApplyProperty);
        portChecker.DeferUpdate(null);
    }

    /// <summary>
    /// Written by checkPort; applyIisConfiguration reads it to decide whether to warn before
    /// binding the port.
    /// </summary>
    public static readonly DependencyProperty IsSelectedPortValidProperty =
        DependencyProperty.Register(nameof(IsSelectedPortValid), typeof(bool), typeof(IisConfigurationViewModel),
            new PropertyMetadata(false));

    public bool IsSelectedPortValid
    {
        get => (bool) GetValue(IsSelectedPortValidProperty);
        set => SetValue(IsSelectedPortValidProperty, value);
    }

    /// <summary>
    /// A new result queues a port check, because port validity also depends on the bound port and
    /// the site state.
    /// </summary>
    public static readonly DependencyProperty IisConfigurationResultProperty =
        DependencyProperty.Register(nameof(IisConfigurationResult), typeof(IisConfigurationResult), typeof(IisConfigurationViewModel),
            new PropertyMetadata(defaultValue: null, (d, e) => ((IisConfigurationViewModel) d).onIisConfigurationResultChanged()));

    public IisConfigurationResult IisConfigurationResult
    {
        get => (IisConfigurationResult) GetValue(IisConfigurationResultProperty);
        set => SetValue(IisConfigurationResultProperty, value);
    }

    private void onIisConfigurationResultChanged() => portChecker.DeferUpdate(null);

    #endregion

    #region Read-Only Display Properties

    /// <summary>
    /// The base value is ignored: the coerce callback alone decides the value, so it changes only
    /// when CoerceValue is called, as the check completion does.
    /// </summary>
    public static readonly DependencyProperty ShowUninstallProperty =
        DependencyProperty.Register(nameof(ShowUninstall), typeof(bool), typeof(IisConfigurationViewModel),
            new PropertyMetadata(false, null,
                coerceValueCallback: (d, basevalue) => ((IisConfigurationViewModel) d).onShowUninstallCoerce()));

    public bool ShowUninstall => (bool) GetValue(ShowUninstallProperty);

    /// <summary>
    /// False only when both the app pool and the site report NotInstalled; Unknown, for example
    /// after a failed check, still shows the uninstall option.
    /// </summary>
    private bool onShowUninstallCoerce() => ( IisConfigurationResult.AppPoolInstallState != AppPoolInstallState.NotInstalled 
                                           || IisConfigurationResult.SiteInstallState != SiteInstallState.NotInstalled );

    /// <summary>
    /// Derived in the coerce callback; whenever the value flips, the changed callback refreshes the
    /// apply command's CanExecute.
    /// </summary>
    public static readonly DependencyProperty ShowApplyProperty =
        DependencyProperty.Register(nameof(ShowApply), typeof(bool), typeof(IisConfigurationViewModel),
            new PropertyMetadata(false,
                (d, e) => ((IisConfigurationViewModel) d).onShowApplyChanged(),
                (d, basevalue) => ((IisConfigurationViewModel) d).onShowApplyCoerce()));

    public bool ShowApply => (bool) GetValue(ShowApplyProperty);

    /// <summary>
    /// Needs a selection and a positive port. An option item always qualifies, since it will
    /// produce a certificate. A concrete certificate qualifies only if something would change: e.g.
    /// the site bound to port 443 with the same thumbprint, pool and site both Installed and
    /// Started gives false, while choosing port 8443 instead gives true.
    /// </summary>
    private bool onShowApplyCoerce()
    {
        if (SelectedCertificate != null
         && SelectedPort > 0
         && (SelectedCertificate is CertificateOptionItem ||
                (IisConfigurationResult.BindingCertificate?.Thumbprint != SelectedCertificate.Value?.Thumbprint
              || IisConfigurationResult.BindingPort != SelectedPort
              || (   IisConfigurationResult.AppPoolInstallState != AppPoolInstallState.Installed
                  || IisConfigurationResult.AppPoolExecutionState != ExecutionState.Started
                  || IisConfigurationResult.SiteInstallState != SiteInstallState.Installed
                  || IisConfigurationResult.SiteExecutionState != ExecutionState.Started))))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// The apply command's CanExecute includes ShowApply, so the UI must be told whenever it
    /// changes.
    /// </summary>
    private void onShowApplyChanged() => ApplyIisConfigurationCommand.TryRaiseCanExecuteChanged();

    public static readonly DependencyProperty ShowEnciphermentHintProperty =
        DependencyProperty.Register(nameof(ShowEnciphermentHint), typeof(bool), typeof(IisConfigurationViewModel),
            new PropertyMetadata(false, null,
                coerceValueCallback: (d, basevalue) => ((IisConfigurationViewModel) d).onShowEnciphermentHintCoerce()));

    public bool ShowEnciphermentHint => (bool) GetValue(ShowEnciphermentHintProperty);

    /// <summary>
    /// The hint appears only for a concrete certificate item with a certificate whose key usage
    /// lacks DataEncipherment; option items and empty selections never show it.
    /// </summary>
    private bool onShowEnciphermentHintCoerce()
    {
        if (SelectedCertificate is CertificateOptionItem
         || SelectedCertificate is not CertificateItem certificateItem)
        {
            return false;
        }

        X509Certificate2 certificate = certificateItem.Value;
        if (certificate == null)
        {
            return false;
        }

        return !certificate.HasKeyUsage(X509KeyUsageFlags.DataEncipherment, true);
    }

    #endregion

    #endregion

    #region Overrides

    /// <summary>
    /// Both the public state check and the refresh command go through the same guarded background
    /// check.
    /// </summary>
    public override void CheckConfigurationState() => checkWebClientConfiguration();

    protected override void RefreshExecute() => checkWebClientConfiguration();

    /// <summary>
    /// The selection as the unit's parameters: an option item stands for its keyword.
    /// </summary>
    protected override Dictionary<string, object> PrepareConfiguration() => new()
    {
        [IisConfigurationService.PortParameterName] = SelectedPort,
        [IisConfigurationService.CertificateParameterName] = SelectedCertificate is CertificateOptionItem option ? (option.ReuseIfPossible ? "auto" : "new") : SelectedCertificate?.Value?.Thumbprint,
        [IisConfigurationService.InstallParameterName] = true
    };

    #endregion

    #region Private Methods

    /// <summary>
    /// A port counts as valid when nothing uses it, or when the user it has is this site itself:
    /// e.g. port 443 in use, bound to the site, and the site Started or Starting is valid; the same
    /// port with the site Stopped is not.
    /// </summary>
    private void checkPort(object obj)
    {
        IsSelectedPortValid = !configurationIis!.IsPortInUse(SelectedPort)
                           || (IisConfigurationResult.BindingPort == SelectedPort
                             && (IisConfigurationResult.SiteExecutionState == ExecutionState.Started ||
                                 IisConfigurationResult.SiteExecutionState == ExecutionState.Starting));
    }

    /// <summary>
    /// Loading gates all four commands, so each must re-query CanExecute; ConfigurationState is
    /// re-coerced too, since the base class may derive it from loading.
    /// </summary>
    protected override void OnIsLoadingChanged(bool oldValue, bool newValue)
    {
        RefreshCommand.TryRaiseCanExecuteChanged();
        ApplyIisConfigurationCommand.TryRaiseCanExecuteChanged();
        RemoveIisConfigurationCommand.TryRaiseCanExecuteChanged();
        OpenSiteInBrowserCommand.TryRaiseCanExecuteChanged();

        CoerceValue(ConfigurationStateProperty);
    }

    /// <summary>
    /// Joins host and domain when a domain is set, e.g. host "srv" and domain "corp.local" give
    /// "srv.corp.local"; without a domain only the host name is used.
    /// </summary>
    private static string getFullHostName()
    {
        IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();

        return string.IsNullOrWhiteSpace(properties.DomainName)
            ? properties.HostName
            : $"{properties.HostName}.{properties.DomainName}";
    }

    private void openWebsiteInBrowser()
    {
        if (string.IsNullOrWhiteSpace(HostName))
        {
            return;
        }

        string portPart = IisConfigurationResult.BindingPort is int boundPort ? $":{boundPort}" : string.Empty;
        // UseShellExecute is needed so the URL is opened by the system's default browser rather
        // than treated as an executable.
        Process.Start(new ProcessStartInfo($"https://{HostName}{portPart}") { UseShellExecute = true });
    }

    #region IIS configuration checking

    private void checkWebClientConfiguration()
    {
        // Ignores requests while a check is still running, so checks never overlap.
        if (ConfigurationState == ConfigurationState.Checking)
        {
            return;
        }

        LogDebug("Begin Web Client configuration check...");

        IsLoading = true;
        // Set on the UI thread before the task starts; the continuation is scheduled back onto
        // this thread's synchronization context, so it can touch dependency properties.
        ConfigurationState = ConfigurationState.Checking;

        // Load IIS state and certificates in a background task
        Task.Factory
            .StartNew(checkWebClientConfigurationAsync,
                CancellationToken.None,
                TaskCreationOptions.LongRunning,
                TaskScheduler.Default)
            .ContinueWith(checkWebClientConfigurationComplete,
                TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Runs on a background thread and reads no dependency properties. Any exception is logged and
    /// turned into an all-Unknown result, so the completion always receives a result instead of a
    /// faulted task.
    /// </summary>
    private IisConfigurationResult checkWebClientConfigurationAsync()
    {
        LogDebug("Begin IIS configuration check...");

        IisConfigurationResult result;
        try
        {
            using IisManager iisManager = new IisManager(ServiceManager!);
            AppPoolInstallState appPoolInstallState = iisManager.GetAppPoolInstallState("CARO AppPool", "v4.0", true);
            ExecutionState appPoolExecutionState = iisManager.GetAppPoolExecutionState("CARO AppPool");
            SiteInstallState siteInstallState = iisManager.GetSiteInstallState("CARO Suite", WebClientPath);
            ExecutionState siteExecutionState = iisManager.GetSiteExecutionState("CARO Suite");
            X509Certificate2 sslBinding = iisManager.GetBindingCertificate("CARO Suite");
            int? bindingPort = iisManager.GetBindingPort("CARO Suite");
            IConfigurationCertificates configurationCertificates = ServiceManager!.GetFeature<IConfigurationCertificates>(true);
            X509Certificate2[] certificatesMy = configurationCertificates.GetCertificatesFromStore(StoreName.My);
            X509Certificate2[] certificatesWebHosting = configurationCertificates.GetCertificatesFromStore("WebHosting");
            // Certificates from the personal store and the WebHosting store are merged, dropping
            // duplicates by the certificates' default equality.
            X509Certificate2[] certificates = certificatesMy.Union(certificatesWebHosting).ToArray();

            result = new IisConfigurationResult(appPoolInstallState, appPoolExecutionState, siteInstallState, siteExecutionState, certificates, sslBinding, bindingPort);
        }
        catch (Exception ex)
        {
            LogError("Failed to check IIS configuration: {0}", ex.Message);

            result = new IisConfigurationResult(AppPoolInstallState.Unknown, ExecutionState.Unknown, SiteInstallState.Unknown, ExecutionState.Unknown, null, null, null);
        }

        LogDebug("Finished IIS configuration check. IsValid: {0}", result.IsValid);

        return result;
    }

    /// <summary>
    /// Runs on the UI thread. Besides storing the result, it rebuilds the certificate choices and
    /// presets port and selection, then in the finally block re-derives the apply and uninstall
    /// flags even if a step above failed.
    /// </summary>
    private void checkWebClientConfigurationComplete(Task<IisConfigurationResult> task)
    {
        LogDebug("Finished Web Client configuration check. IsValid: {0}", task.Result.IsValid);

        try
        {
            // UI thread
            IsLoading = false;
            IisConfigurationResult = task.Result;
            ConfigurationState = IisConfigurationResult.IsValid
                ? ConfigurationState.Pass
                : ConfigurationState.Fail;

            // Prepare combo items

            availableCertificates.Clear();
            // The two option items, generate new and reuse if possible, are always offered, even
            // when no certificates were found.
            availableCertificates.Add(new CertificateOptionItem(StringResources.ICOptionGenerateLicense));
            availableCertificates.Add(new CertificateOptionItem(StringResources.ICOptionAutoLicense, reuseIfPossible: true));

            if (task.Result.AllCertificates != null)
            {
                availableCertificates.AddRange(task.Result.AllCertificates.Select(c => new CertificateItem(c)));
            }

            AvailableCertificatesView.Refresh();

            // Set IIS values
            X509Certificate2 sslBinding = task.Result.BindingCertificate;
            // With no binding the port starts at 443. If 443 is already in use and the site is
            // NotInstalled or Unknown, 21443 is suggested instead; an installed site keeps 443
            // even if busy, since it may be the one using it.
            int port = task.Result.BindingPort ?? 443;
            SiteInstallState siteInstallState = task.Result.SiteInstallState;

            if (port == 443 && configurationIis.IsPortInUse(port))
            {
                if (siteInstallState == SiteInstallState.NotInstalled || siteInstallState == SiteInstallState.Unknown)
                {
                    port = 21443;
                }
            }

            SelectedPort = port;

            // Matches by thumbprint against the freshly built items, so the selection refers to an
            // item in the current list; with no binding certificate nothing is selected.
            if (generatedCertificateThumbprint == null)
            {
                // normal check
                SelectedCertificate = sslBinding == null
                    ? null
                    : availableCertificates.FirstOrDefault(a => a is ComboBoxItem<X509Certificate2> cbi && cbi.Value?.Thumbprint == sslBinding.Thumbprint);
            }
            else
            {
                // check after certificate generation
                CertificateItemBase newSelection = availableCertificates.FirstOrDefault(a => a is ComboBoxItem<X509Certificate2> cbi && cbi.Value?.Thumbprint == generatedCertificateThumbprint);
                SelectedCertificate = newSelection;
                generatedCertificateThumbprint = null;
            }
        }
        catch (Exception ex)
        {
            LogError(ex.ToString());
        }
        finally
        {
            // ShowApply and ShowUninstall read the new result only through their coerce callbacks,
            // so they must be re-coerced here.
            ApplyIisConfigurationCommand.TryRaiseCanExecuteChanged();
            CoerceValue(ShowApplyProperty);
            CoerceValue(ShowUninstallProperty);
        }
    }

    #endregion

    #region Command Implementation

    /// <summary>
    /// Apply needs both an idle view and ShowApply; remove and open only need the view to be idle.
    /// </summary>
    private bool applyIisConfigurationCanExecute() => !IsLoading && ShowApply;

    private void applyIisConfigurationExecute() => applyIisConfiguration();

    private bool removeIisConfigurationCanExecute() => !IsLoading;

    private void removeIisConfigurationExecute() => removeIisConfiguration();

    private bool openSiteInBrowserCanExecute() => !IsLoading;

    private void openSiteInBrowserExecute() => openWebsiteInBrowser();

    #endregion

    #region IIS Configuration

    /// <summary>
    /// Resolves the certificate on the UI thread first: a concrete item gives its certificate,
    /// reuse takes the most recent self-signed certificate with the fixed name or creates one if
    /// none is found, and the generate option always creates one. With no selection it logs and
    /// stops.
    /// </summary>
    private void applyIisConfiguration()
    {
        X509Certificate2 certificate;
        switch (SelectedCertificate)
        {
            case CertificateItem certificateItem:
                certificate = certificateItem.Value;
                break;

            case CertificateOptionItem
            {
                ReuseIfPossible: true
            } certificateOptionItem:
                certificate = configurationIis.FindMostRecentIisCertificateByName("CARO-Suite (self-signed)") ?? configurationIis.CreateSelfSignedIisCertificate();
                break;

            case CertificateOptionItem
            {
                ReuseIfPossible: false
            }:
                certificate = configurationIis.CreateSelfSignedIisCertificate();
                break;

            default:
                LogWarning("Unable to apply iis configuration due to missing certificate.");
                return;
        }

        IisConfigurationCheckResultApplyParameter parameter = new IisConfigurationCheckResultApplyParameter()
        {
            BindingCertificate = certificate,
            BindingPort = SelectedPort,
            PhysicalPath = WebClientPath,
        };

        // When the port check found the port busy, the user must confirm with OK; closing or
        // cancelling the warning stops the apply.
        if (!IsSelectedPortValid
         && MessageBox.Show(StringResources.PortAlreadyInUseMessage,
                StringResources.PortAlreadyInUseCaption,
                MessageBoxButton.OKCancel,
                MessageBoxImage.Warning) != MessageBoxResult.OK)
        {
            return;
        }

        // Cleared again in applyIisConfigurationComplete; the parameter object is passed to the
        // task as its state.
        IsLoading = true;

        // Apply IIS configuration in a background task
        Task.Factory
            .StartNew(ap => applyIisConfigurationAsync((IisConfigurationCheckResultApplyParameter) ap), parameter)
            .ContinueWith(applyIisConfigurationComplete,
                TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Order matters: the app pool is installed or updated first, the site is always installed or
    /// updated so port, certificate and path are rewritten, changes are committed, and only then
    /// are a stopped or stopping pool and site started. An Unknown install state throws, which
    /// faults the task.
    /// </summary>
    private bool applyIisConfigurationAsync(IisConfigurationCheckResultApplyParameter parameter)
    {
        // Install Caro-AppPool
        using (IisManager iisManager = new IisManager(ServiceManager!))
        {
            AppPoolInstallState appPoolInstallState = iisManager.GetAppPoolInstallState("CARO AppPool", "v4.0", true);
            switch (appPoolInstallState)
            {
                case AppPoolInstallState.NotInstalled:
                case AppPoolInstallState.MisConfigured:
                    iisManager.InstallOrUpdateAppPool("CARO AppPool", "v4.0", true);
                    break;

                case AppPoolInstallState.Installed:
                    /* everything fine */
                    break;

                default:
                    throw new ArgumentOutOfRangeException(appPoolInstallState.ToString(), "Not supported value.");
            }

            // Install Caro-Site
            SiteInstallState siteInstallState = iisManager.GetSiteInstallState("CARO Suite", parameter.PhysicalPath);
            switch (siteInstallState)
            {
                case SiteInstallState.NotInstalled:
                case SiteInstallState.Installed:
                case SiteInstallState.BindingMismatch:
                case SiteInstallState.MisConfigured:
                    iisManager
                        .InstallOrUpdateSite("CARO AppPool", "CARO Suite",
                            parameter.PhysicalPath,
                            parameter.BindingPort,
                            parameter.BindingCertificate);
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }

            // Commit changes to executed install commands
            iisManager.CommitChanges();

            // After installation of app pool check state and start website
            ExecutionState appPoolExecutionState = iisManager.GetAppPoolExecutionState("CARO AppPool");
            // Other execution states, such as Started or Unknown, are left alone.
            switch (appPoolExecutionState)
            {
                case ExecutionState.Stopped:
                case ExecutionState.Stopping:
                    iisManager.StartAppPool("CARO AppPool");
                    break;
            }

            ExecutionState siteExecutionState = iisManager.GetSiteExecutionState("CARO Suite");
            switch (siteExecutionState)
            {
                case ExecutionState.Stopped:
                case ExecutionState.Stopping:
                    iisManager.StartSite("CARO Suite");
                    break;
            }
        }

        return true;
    }

    /// <summary>
    /// The task's outcome is not inspected; success or failure becomes visible only through the new
    /// check started here.
    /// </summary>
    private void applyIisConfigurationComplete(Task<bool> task)
    {
        IsLoading = false;

        checkWebClientConfiguration();
    }

    #endregion

    #region IIS Uninstallation

    /// <summary>
    /// Only Yes proceeds; No, Cancel and closing the prompt all leave the configuration untouched.
    /// </summary>
    private void removeIisConfiguration()
    {
        MessageBoxResult result = MessageBox.Show(StringResources.UninstallWebClientPrompt,
            StringResources.UninstallWebClientCaption,
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes)
        {
            return; 
        }

        IsLoading = true;

        // Remove IIS configuration in a background task
        Task.Factory
            .StartNew(removeIisConfigurationAsync)
            .ContinueWith(removeIisConfigurationComplete,
                TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Removes the site before the app pool it uses, commits, then reads both states back; true
    /// only when both now report NotInstalled.
    /// </summary>
    private bool removeIisConfigurationAsync()
    {
        using (IisManager iisManager = new IisManager(ServiceManager!))
        {
            iisManager.UninstallSite("CARO Suite");
            iisManager.UninstallAppPool("CARO AppPool");
            iisManager.CommitChanges();

            AppPoolInstallState appPoolInstallState = iisManager.GetAppPoolInstallState("CARO AppPool", "v4.0");
            SiteInstallState siteInstallState = iisManager.GetSiteInstallState("CARO Suite", "");

            return appPoolInstallState == AppPoolInstallState.NotInstalled && siteInstallState == SiteInstallState.NotInstalled;
        }
    }

    private void removeIisConfigurationComplete(Task<bool> task)
    {
        IsLoading = false;
        // A removal that threw is logged like a failed one, and the refresh below still runs.
        if (task.IsFaulted || !task.Result)
        {
            LogError("Unable to remove iis configuration.");
        }

        // The refresh runs whether removal succeeded or not, so the view reflects the actual IIS
        // state.
        checkWebClientConfiguration();
    }

    #endregion

    #endregion
}
