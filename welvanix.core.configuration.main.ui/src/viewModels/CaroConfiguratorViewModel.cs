/*-------------------------------------------------------*/
namespace welvanix.core.configuration.main.ui.viewModels {
  using System;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.Linq;
  using System.Reflection;
  using System.Windows;
  using System.Windows.Input;
  using System.Windows.Threading;
  using welvanix.core.configuration.interfaces;
  using welvanix.core.configuration.main.ui.types;
  using welvanix.core.configuration.mssql.ui.viewModels;
  using welvanix.core.configuration.ui.types;
  using welvanix.core.configuration.ui.viewModels;
  using welvanix.core.framework.constants.system;
  using welvanix.core.framework.data.system;
  using welvanix.core.framework.interfaces.configuration;
  using welvanix.core.framework.interfaces.system;
  using welvanix.core.framework.services;
  using GalaSoft.MvvmLight.CommandWpf;
  /*-------------------------------------------------------*/
  public sealed class CaroConfiguratorViewModel : ServiceManagerViewModel {
    /*-------------------------------------------------------*/
    public static readonly DependencyProperty SystemHealthProperty = DependencyProperty.Register("SystemHealth", typeof(SystemHealthData), typeof(CaroConfiguratorViewModel), new PropertyMetadata(null, (d, e) => ((CaroConfiguratorViewModel)d).onSystemHealthChanged((SystemHealthData)e.OldValue, (SystemHealthData)e.NewValue), (d, basevalue) => ((CaroConfiguratorViewModel)d).onSystemHealthCoerce((SystemHealthData)basevalue)));
    /// <summary>
    /// True from construction until the first moment every unit has left the Wait state.
    /// OnIsLoadingChanged clears it once, and that triggers the single jump to the first failed
    /// unit.
    /// </summary>
    public static readonly DependencyProperty IsInitializingProperty = DependencyProperty.Register("IsInitializing", typeof(bool), typeof(CaroConfiguratorViewModel), new PropertyMetadata(false));
    /// <summary>
    /// Each unit view model is exposed through a read-only dependency property. Only code holding
    /// the private key can set it, and the constructor is the only place here that does.
    /// </summary>
    private static readonly DependencyPropertyKey UserManagementConfigurationViewModelPropertyKey = DependencyProperty.RegisterReadOnly("UserManagementConfigurationViewModel", typeof(UserManagementConfigurationViewModel), typeof(CaroConfiguratorViewModel), new PropertyMetadata(null));
    public static readonly DependencyProperty UserManagementConfigurationViewModelProperty = UserManagementConfigurationViewModelPropertyKey.DependencyProperty;
    private static readonly DependencyPropertyKey WindowsFeatureConfigurationViewModelPropertyKey = DependencyProperty.RegisterReadOnly("WindowsFeatureConfigurationViewModel", typeof(WindowsFeatureConfigurationViewModel), typeof(CaroConfiguratorViewModel), new PropertyMetadata(null));
    public static readonly DependencyProperty WindowsFeatureConfigurationViewModelProperty = WindowsFeatureConfigurationViewModelPropertyKey.DependencyProperty;
    private static readonly DependencyPropertyKey MssqlConfigurationViewModelPropertyKey = DependencyProperty.RegisterReadOnly("MssqlConfigurationViewModel", typeof(MssqlConfigurationViewModel), typeof(CaroConfiguratorViewModel), new PropertyMetadata(null));
    public static readonly DependencyProperty MssqlConfigurationViewModelProperty = MssqlConfigurationViewModelPropertyKey.DependencyProperty;
    private static readonly DependencyPropertyKey LicenseConfigurationViewModelPropertyKey = DependencyProperty.RegisterReadOnly("LicenseConfigurationViewModel", typeof(LicenseConfigurationViewModel), typeof(CaroConfiguratorViewModel), new PropertyMetadata(null));
    public static readonly DependencyProperty LicenseConfigurationViewModelProperty = LicenseConfigurationViewModelPropertyKey.DependencyProperty;
    private static readonly DependencyPropertyKey IisConfigurationViewModelPropertyKey = DependencyProperty.RegisterReadOnly("IisConfigurationViewModel", typeof(welvanix.core.configuration.iis.ui.viewModels.IisConfigurationViewModel), typeof(CaroConfiguratorViewModel), new PropertyMetadata(null));
    public static readonly DependencyProperty IisConfigurationViewModelProperty = IisConfigurationViewModelPropertyKey.DependencyProperty;
    /// <summary>
    /// View starts as None. onSystemHealthChanged also uses None to hide every screen, so nothing
    /// is shown until a usable health reading arrives.
    /// </summary>
    public static readonly DependencyProperty ViewProperty = DependencyProperty.Register("View", typeof(View), typeof(CaroConfiguratorViewModel), new PropertyMetadata(View.None));
    /// <summary>
    /// UnitName matters only while View is UnitConfiguration. Both setView overloads keep it in
    /// step with View.
    /// </summary>
    public static readonly DependencyProperty UnitNameProperty = DependencyProperty.Register("UnitName", typeof(string), typeof(CaroConfiguratorViewModel), new PropertyMetadata(null));
    /// <summary>
    /// Defaults to true. So closing the window opens the site in a browser unless this flag is
    /// cleared, provided the IIS command allows it at that moment.
    /// </summary>
    public static readonly DependencyProperty LaunchWebClientProperty = DependencyProperty.Register("LaunchWebClient", typeof(bool), typeof(CaroConfiguratorViewModel), new PropertyMetadata(true));
    /// <summary>
    /// Each tick re-coerces SystemHealth. That is the only route by which health readings reach
    /// this class.
    /// </summary>
    private readonly DispatcherTimer healthDataPollingTimer;
    /// <summary>
    /// Holds unit names in configured Order and is used only by Back and Next navigation. Example:
    /// names ordered [A, B, C] give Back from A to Home and Next from C to the Summary.
    /// </summary>
    private readonly string[] orderedUnitNames;
    /// <summary>
    /// Must be assigned before the timer's first tick, because onSystemHealthCoerce calls it on
    /// every tick.
    /// </summary>
    private readonly ISystemHealthManager systemHealthManager;
    /// <summary>
    /// Holds the five unit view models sorted by their own Order.
    /// initConfigurationStateChangedSubscriptions checks them in this order, and
    /// navigateToFirstUnconfigured picks its target from it.
    /// </summary>
    private readonly UnitConfigurationViewModel[] unitConfigurationViewModels;
    /// <summary>
    /// The constructor builds the five unit view models before anything subscribes to their state
    /// events. Those subscriptions are deferred until the first non-critical health reading
    /// arrives.
    /// </summary>
    public CaroConfiguratorViewModel(ServiceManager serviceManager) : base(serviceManager) {
      string copyright = Assembly.GetEntryAssembly()?.GetCustomAttributes(typeof(AssemblyCopyrightAttribute))
          .SingleOrDefault() is AssemblyCopyrightAttribute copyrightAttribute
               ? copyrightAttribute.Copyright
               : null;
      string company = Assembly.GetEntryAssembly()?.GetCustomAttributes(typeof(AssemblyCompanyAttribute))
          .SingleOrDefault() is AssemblyCompanyAttribute companyAttribute
              ? companyAttribute.Company
              : null;
      // When there is no entry assembly, the version shown is 0.0.0.
      var version = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0);
      // String concatenation treats null as empty. With neither attribute present this yields a
      // single space; with "X" and "Y" it yields "X Y".
      this.CopyrightInfo = copyright + " " + company;
      this.Version = new Version(version.Major, version.Minor, version.Build);
      // Set before any unit can report a state. The first time IsLoading turns false,
      // OnIsLoadingChanged then performs its one automatic jump.
      this.IsInitializing = true;
      // The unit view models are built here but stay unsubscribed and unchecked by this class
      // until onSystemHealthChanged calls initConfigurationStateChangedSubscriptions.
      this.WindowsFeatureConfigurationViewModel = new WindowsFeatureConfigurationViewModel(serviceManager);
      this.MssqlConfigurationViewModel = new MssqlConfigurationViewModel(serviceManager);
      this.UserManagementConfigurationViewModel = new UserManagementConfigurationViewModel(serviceManager);
      this.LicenseConfigurationViewModel = new LicenseConfigurationViewModel(serviceManager);
      this.IisConfigurationViewModel = new welvanix.core.configuration.iis.ui.viewModels.IisConfigurationViewModel(serviceManager);
      // Unit names are ordered by their configured Order and drive Back and Next navigation. The
      // names must match the literals passed to setView and navigateNext below, or IndexOf returns
      // -1.
      List<string> orderedUnitNames = this.ServiceManager.GetFeature<IConfigurationManager>(true, false)
              .GetUnitConfigurations()
              .OrderBy(unit => unit.Order)
              .Select(unit => unit.Name)
              .ToList();
      // navigateBack and navigateNext search this array with IndexOf. It is not changed after
      // construction.
      this.orderedUnitNames = orderedUnitNames.ToArray();
      // OnIsLoadingCoerce and runChecks name the five units directly rather than using this list,
      // so a unit added here must also be added there.
      List<UnitConfigurationViewModel> unitConfigurationViewModels = new() {
                this.WindowsFeatureConfigurationViewModel,
                this.IisConfigurationViewModel,
                this.LicenseConfigurationViewModel,
                this.MssqlConfigurationViewModel,
                this.UserManagementConfigurationViewModel
            };
      // This ordering decides which failed unit wins in navigateToFirstUnconfigured. It uses each
      // view model's own Order, not the configuration order above.
      this.unitConfigurationViewModels = unitConfigurationViewModels.OrderBy(vm => vm.Order).ToArray();
      // The Home and Summary commands also rerun every unit check. The Show commands below only
      // switch the screen.
      this.GoHomeCommand = new RelayCommand(this.onGoHomeExecute);
      this.ShowSummaryCommand = new RelayCommand(this.onShowSummaryExecute);
      this.NavigateBackCommand = new RelayCommand(this.onNavigateBackExecute);
      // These open the last and the first configured unit respectively, whatever the current
      // screen is. Stepping from one unit to the next comes from the units' own Navigate events
      // instead.
      this.NavigateNextCommand = new RelayCommand(this.onNavigateNextExecute);
      this.CloseCommand = new RelayCommand(this.onCloseExecute);
      this.RequestSupportCommand = new RelayCommand(this.onRequestSupport);
      // The literals passed to setView here and in the Navigate handlers must equal the names the
      // configuration manager reports. Otherwise Back and Next from that screen fall back to the
      // last or first unit.
      this.ShowWindowsFeatureConfiguration = new RelayCommand(() => this.setView("WindowsFeatures"));
      this.ShowMssqlConfiguration = new RelayCommand(() => this.setView("MS-SQL"));
      this.ShowUserManagementConfiguration = new RelayCommand(() => this.setView("User-Management"));
      this.ShowLicenseConfiguration = new RelayCommand(() => this.setView("License"));
      this.ShowIisConfiguration = new RelayCommand(() => this.setView("IIS-Configuration"));
      // Each Navigate event goes to a handler that knows the raising unit's name. navigateNext and
      // navigateBack need that name to find its position in orderedUnitNames.
      this.WindowsFeatureConfigurationViewModel.Navigate += this.onNavigateFromWindowsFeatureConfiguration;
      this.MssqlConfigurationViewModel.Navigate += this.onNavigateFromMssqlConfiguration;
      this.UserManagementConfigurationViewModel.Navigate += this.onNavigateFromUserManagementConfiguration;
      this.LicenseConfigurationViewModel.Navigate += this.onNavigateFromLicenseConfiguration;
      this.IisConfigurationViewModel.Navigate += this.onNavigateFromIisConfiguration;
      // The returned value is discarded.
      this.ServiceManager.GetFeature<IApplicationConfiguration>(true, false).GetValue<string>("baseSettings.serviceName", "CaroService");
      this.systemHealthManager = serviceManager.GetFeature<ISystemHealthManager>(true, false);
      /*-------------------------------------------------------*/
      this.healthDataPollingTimer = new DispatcherTimer();
      // Health is re-read every 4 seconds on the UI thread, because DispatcherTimer ticks on its
      // dispatcher.
      this.healthDataPollingTimer.Interval = System.TimeSpan.FromMilliseconds(4000);
      // Until the first tick fires, SystemHealth keeps its null default and View stays None. So no
      // screen is shown for about the first interval.
      this.healthDataPollingTimer.Tick += this.onHealthDataPollingTimerTick;
      this.healthDataPollingTimer?.Start();
    }
    /// <summary>
    /// This runs on the finalizer thread, not the dispatcher that owns the timer.
    /// </summary>
    ~CaroConfiguratorViewModel() {
      // Stopping the timer ends the periodic re-coercion of SystemHealth.
      this.healthDataPollingTimer.Stop();
      // Detaching the handler drops the timer's delegate reference to this view model.
      this.healthDataPollingTimer.Tick -= this.onHealthDataPollingTimerTick;
    }
    /*-------------------------------------------------------*/
    private void initConfigurationStateChangedSubscriptions() {
      // Removing the handler before adding it keeps a repeated call from subscribing twice. This
      // method runs again each time health recovers while View is None.
      foreach (UnitConfigurationViewModel viewModel in this.unitConfigurationViewModels) {
        // MS-SQL gets its own handler because a change there re-checks the units that depend on
        // it.
        if (viewModel is MssqlConfigurationViewModel) {
          viewModel.ConfigurationStateChanged -= this.onMssqlConfigurationStateChanged;
          viewModel.ConfigurationStateChanged += this.onMssqlConfigurationStateChanged;
        } else {
          // The other four units share one handler, which only re-coerces IsLoading.
          viewModel.ConfigurationStateChanged -= this.onConfigurationStateChanged;
          viewModel.ConfigurationStateChanged += this.onConfigurationStateChanged;
        }
        // The check runs after subscribing, so its resulting state change is not missed.
        viewModel.CheckConfigurationState();
      }
    }
    /*-------------------------------------------------------*/
    public string CopyrightInfo { get; }
    /*-------------------------------------------------------*/
    public Version Version { get; }
    /*-------------------------------------------------------*/
    public bool IsInitializing {
      get => (bool)this.GetValue(IsInitializingProperty);
      set => this.SetValue(IsInitializingProperty, value);
    }
    /*-------------------------------------------------------*/
    public UserManagementConfigurationViewModel UserManagementConfigurationViewModel {
      get => (UserManagementConfigurationViewModel)this.GetValue(UserManagementConfigurationViewModelProperty);
      private set => this.SetValue(UserManagementConfigurationViewModelPropertyKey, value);
    }
    /*-------------------------------------------------------*/
    public WindowsFeatureConfigurationViewModel WindowsFeatureConfigurationViewModel {
      get => (WindowsFeatureConfigurationViewModel)this.GetValue(WindowsFeatureConfigurationViewModelProperty);
      private set => this.SetValue(WindowsFeatureConfigurationViewModelPropertyKey, value);
    }
    /*-------------------------------------------------------*/
    public MssqlConfigurationViewModel MssqlConfigurationViewModel {
      get => (MssqlConfigurationViewModel)this.GetValue(MssqlConfigurationViewModelProperty);
      private set => this.SetValue(MssqlConfigurationViewModelPropertyKey, value);
    }
    /*-------------------------------------------------------*/
    public LicenseConfigurationViewModel LicenseConfigurationViewModel {
      get => (LicenseConfigurationViewModel)this.GetValue(LicenseConfigurationViewModelProperty);
      private set => this.SetValue(LicenseConfigurationViewModelPropertyKey, value);
    }
    /*-------------------------------------------------------*/
    public welvanix.core.configuration.iis.ui.viewModels.IisConfigurationViewModel IisConfigurationViewModel {
      get => (welvanix.core.configuration.iis.ui.viewModels.IisConfigurationViewModel)this.GetValue(IisConfigurationViewModelProperty);
      private set => this.SetValue(IisConfigurationViewModelPropertyKey, value);
    }
    /*-------------------------------------------------------*/
    public View View {
      get => (View)this.GetValue(ViewProperty);
      // Inside this class View is assigned only through the two setView overloads, which also set
      // or clear UnitName.
      set => this.SetValue(ViewProperty, value);
    }
    /*-------------------------------------------------------*/
    public string UnitName {
      get => (string)this.GetValue(UnitNameProperty);
      set => this.SetValue(UnitNameProperty, value);
    }
    /*-------------------------------------------------------*/
    public bool LaunchWebClient {
      get => (bool)this.GetValue(LaunchWebClientProperty);
      set => this.SetValue(LaunchWebClientProperty, value);
    }
    /*-------------------------------------------------------*/
    public ICommand CloseCommand { get; }
    /*-------------------------------------------------------*/
    public ICommand GoHomeCommand { get; }
    /*-------------------------------------------------------*/
    public ICommand RequestSupportCommand { get; }
    /*-------------------------------------------------------*/
    public ICommand ShowSummaryCommand { get; }
    /*-------------------------------------------------------*/
    public ICommand NavigateBackCommand { get; }
    /*-------------------------------------------------------*/
    public ICommand NavigateNextCommand { get; }
    /*-------------------------------------------------------*/
    public ICommand ShowWindowsFeatureConfiguration { get; }
    /*-------------------------------------------------------*/
    public ICommand ShowMssqlConfiguration { get; }
    /*-------------------------------------------------------*/
    public ICommand ShowUserManagementConfiguration { get; }
    /*-------------------------------------------------------*/
    public ICommand ShowLicenseConfiguration { get; }
    /*-------------------------------------------------------*/
    public ICommand ShowIisConfiguration { get; }
    /*-------------------------------------------------------*/
    public SystemHealthData SystemHealth {
      get => (SystemHealthData)this.GetValue(SystemHealthProperty);
      // Any value assigned here is replaced through coercion by the manager's current reading, so
      // setting it acts as a request to refresh.
      set => this.SetValue(SystemHealthProperty, value);
    }
    /*-------------------------------------------------------*/
    private void onHealthDataPollingTimerTick(object sender, System.EventArgs e) => this.CoerceValue(SystemHealthProperty);
    /// <summary>
    /// The base value is ignored, so whatever is assigned to SystemHealth is replaced by the
    /// manager's current reading.
    /// </summary>
    private SystemHealthData onSystemHealthCoerce(SystemHealthData basevalue) => this.systemHealthManager.GetSystemHealth();
    /// <summary>
    /// WPF calls this only when the coerced value differs from the previous one. A usable reading
    /// switches to Home only when coming from None, so a healthy reading while a unit or the
    /// Summary is open leaves the screen alone. Example: Error then OK moves None to Home and
    /// subscribes; OK then OK on a unit screen does nothing.
    /// </summary>
    private void onSystemHealthChanged(SystemHealthData oldValue, SystemHealthData newValue) {
      // A missing or critical health reading hides every screen.
      if (newValue is null || newValue.SystemHealthState == HealthStates.Error) {
        this.setView(View.None);
      } else if (this.View == View.None) {
        // After an outage the user lands on Home, not on the screen shown before health dropped,
        // because that screen was replaced by None.
        this.setView(View.Home);
        // Subscribing also runs every unit check. The resulting state changes re-coerce IsLoading
        // and can lead to the initial jump in OnIsLoadingChanged.
        this.initConfigurationStateChangedSubscriptions();
      }
    }
    /*-------------------------------------------------------*/
    protected override bool OnIsLoadingCoerce(bool basevalue) =>
      this.WindowsFeatureConfigurationViewModel.ConfigurationState == ConfigurationState.Wait
               || this.MssqlConfigurationViewModel.ConfigurationState == ConfigurationState.Wait
               || this.UserManagementConfigurationViewModel.ConfigurationState == ConfigurationState.Wait
               || this.LicenseConfigurationViewModel.ConfigurationState == ConfigurationState.Wait
               || this.IisConfigurationViewModel.ConfigurationState == ConfigurationState.Wait;
    /*-------------------------------------------------------*/
    protected override void OnIsLoadingChanged(bool oldValue, bool newValue) {
      // This acts only on the first transition to not-loading during initialization. Later loads
      // never move the user automatically.
      if (!this.IsInitializing || newValue) {
        return;
      }
      // Clearing the flag first means the jump happens once. Example: loading going from true to
      // false with IsInitializing true navigates, while any later true-to-false change returns at
      // the check above.
      this.IsInitializing = false;
      this.navigateToFirstUnconfigured();
    }
    /*-------------------------------------------------------*/
    private void onNavigateFromWindowsFeatureConfiguration(NavigationDirection direction) {
      // Any direction other than Next is handled as Back. The four handlers below do the same.
      if (direction == NavigationDirection.Next) {
        this.navigateNext("WindowsFeatures");
      } else {
        this.navigateBack("WindowsFeatures");
      }
    }
    /*-------------------------------------------------------*/
    private void onNavigateFromMssqlConfiguration(NavigationDirection direction) {
      if (direction == NavigationDirection.Next) {
        this.navigateNext("MS-SQL");
      } else {
        this.navigateBack("MS-SQL");
      }
    }
    /*-------------------------------------------------------*/
    private void onNavigateFromUserManagementConfiguration(NavigationDirection direction) {
      if (direction == NavigationDirection.Next) {
        this.navigateNext("User-Management");
      } else {
        this.navigateBack("User-Management");
      }
    }
    /*-------------------------------------------------------*/
    private void onNavigateFromLicenseConfiguration(NavigationDirection direction) {
      if (direction == NavigationDirection.Next) {
        this.navigateNext("License");
      } else {
        this.navigateBack("License");
      }
    }
    /*-------------------------------------------------------*/
    private void onNavigateFromIisConfiguration(NavigationDirection direction) {
      if (direction == NavigationDirection.Next) {
        this.navigateNext("IIS-Configuration");
      } else {
        this.navigateBack("IIS-Configuration");
      }
    }
    /*-------------------------------------------------------*/
    private void navigateBack(string currentUnitName) {
      // An unknown name goes to the last unit. From the first unit, Back leads to Home.
      int index = System.Array.IndexOf(this.orderedUnitNames, currentUnitName);
      // Example with names [A, B, C]: "B" gives index 1 and shows A. "A" gives index 0 and leads
      // to Home. A name not in the list shows C.
      if (index < 0) {
        this.setView(this.orderedUnitNames.Last());
      } else {
        int nextIndex = index - 1;
        if (nextIndex >= 0) {
          this.setView(this.orderedUnitNames[nextIndex]);
        } else {
          // navigate to home
          this.setView(View.Home);
        }
      }
    }
    /*-------------------------------------------------------*/
    private void navigateNext(string currentUnitName) {
      // An unknown name goes to the first unit. From the last unit, Next leads to Summary.
      int index = System.Array.IndexOf(this.orderedUnitNames, currentUnitName);
      if (index < 0) {
        // First and Last throw if the configuration manager returned no units.
        this.setView(this.orderedUnitNames.First());
      } else {
        // Example with names [A, B, C]: "B" gives index 1 and shows C. "C" gives nextIndex 3,
        // which equals the length, so the Summary is shown.
        int nextIndex = index + 1;
        if (nextIndex < this.orderedUnitNames.Length) {
          this.setView(this.orderedUnitNames[nextIndex]);
        } else {
          // navigate to Summary
          this.setView(View.Summary);
        }
      }
    }
    /*-------------------------------------------------------*/
    private void navigateToFirstUnconfigured() {
      // This picks the first Failed unit in view-model Order. Units in Wait or other states are
      // passed over, and if none has failed the Summary is shown.
      foreach (UnitConfigurationViewModel viewModel in this.unitConfigurationViewModels) {
        if (viewModel.ConfigurationState == ConfigurationState.Fail) {
          // The view model's own UnitName is used. It must match an entry in orderedUnitNames for
          // Back and Next to work from that screen.
          this.setView(viewModel.UnitName);
          return;
        }
      }
      this.setView(View.Summary);
    }
    /*-------------------------------------------------------*/
    private void onCloseExecute() {
      // The browser opens only if the IIS view model's command currently allows it, and this
      // happens before the window closes.
      if (this.LaunchWebClient && this.IisConfigurationViewModel.OpenSiteInBrowserCommand.CanExecute(null)) {
        this.IisConfigurationViewModel.OpenSiteInBrowserCommand.Execute(null);
      }
      // When there is no main window the close is skipped, but the browser may already have been
      // opened above.
      System.Windows.Application.Current.MainWindow?.Close();
    }
    /*-------------------------------------------------------*/
    private void onRequestSupport() {
      string subject = StringResources.SupportRequest;
      // The subject is escaped so that spaces and other characters in the localized text survive
      // in the mailto link.
      _ = Process.Start(System.Uri.EscapeUriString($"mailto:support@vendor.example?subject={subject}"));
    }
    /*-------------------------------------------------------*/
    private void onGoHomeExecute() {
      // The screen changes first, then every unit check runs. Results reach this class only
      // through the state-changed handlers, which are attached once health first becomes usable.
      this.setView(View.Home);
      this.runChecks();
    }
    /*-------------------------------------------------------*/
    private void onShowSummaryExecute() {
      // Uses the same order as onGoHomeExecute, so the Summary is shown at once and updates as the
      // rechecks report their states.
      this.setView(View.Summary);
      this.runChecks();
    }
    /*-------------------------------------------------------*/
    private void onConfigurationStateChanged(ConfigurationState state) {
      // A state change only re-coerces IsLoading. Navigation follows from OnIsLoadingChanged.
      this.CoerceValue(ViewModelBase.IsLoadingProperty);
    }
    /*-------------------------------------------------------*/
    private void onMssqlConfigurationStateChanged(ConfigurationState state) {
      // IsLoading is re-coerced first, then the two dependent checks run. Each may raise its own
      // state change and re-coerce IsLoading again through onConfigurationStateChanged.
      this.onConfigurationStateChanged(state);
      // User management and licence are re-checked after every MS-SQL state change, since both are
      // re-evaluated against the database state.
      this.UserManagementConfigurationViewModel.CheckConfigurationState();
      this.LicenseConfigurationViewModel.CheckConfigurationState();
    }
    /*-------------------------------------------------------*/
    private void onNavigateBackExecute() => this.setView(this.orderedUnitNames.Last());
    /*-------------------------------------------------------*/
    private void onNavigateNextExecute() => this.setView(this.orderedUnitNames.First());
    /*-------------------------------------------------------*/
    private void setView(string unitName) {
      // View is set before UnitName, so a listener reacting to View still sees the previous unit
      // name.
      this.View = View.UnitConfiguration;
      // The name is not checked against orderedUnitNames. An unknown name still switches to the
      // unit screen with that name.
      this.UnitName = unitName;
    }
    /*-------------------------------------------------------*/
    private void setView(View view) {
      this.View = view;
      // UnitName is cleared so that non-unit screens carry no stale unit.
      this.UnitName = null;
    }
    /*-------------------------------------------------------*/
    private void runChecks() {
      // The checks run in this fixed order, not the sorted order. Once subscriptions exist, the
      // MS-SQL check can raise a state change whose handler re-checks user management and licence,
      // so those two may be checked twice in one call.
      this.WindowsFeatureConfigurationViewModel.CheckConfigurationState();
      this.MssqlConfigurationViewModel.CheckConfigurationState();
      this.UserManagementConfigurationViewModel.CheckConfigurationState();
      this.LicenseConfigurationViewModel.CheckConfigurationState();
      this.IisConfigurationViewModel.CheckConfigurationState();
    }
    /*-------------------------------------------------------*/
  }
  /*-------------------------------------------------------*/
}
/*-------------------------------------------------------*/
