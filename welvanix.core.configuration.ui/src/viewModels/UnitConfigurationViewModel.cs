/*
 * Drives one configuration step of the UI. The constructor finds the unit configuration by name,
 * ignoring case, and the step then loads its settings, tests them and saves edited values on
 * background tasks whose continuations return to the caller's synchronization context. IsLoading
 * and ConfigurationState together gate the refresh, save and navigation commands, and a change to
 * either re-raises their CanExecute. A save moves to Checking, merges PrepareConfiguration's
 * values over the stored settings, tests and saves them, sets the state from the results and then
 * reloads. While a save runs, status reports from the unit configuration are marshalled into
 * StatusMessage through the Dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using welvanix.core.configuration.constants;
using welvanix.core.configuration.data;
using welvanix.core.configuration.interfaces;
using welvanix.core.configuration.ui.Interfaces;
using welvanix.core.configuration.ui.extensions;
using welvanix.core.configuration.ui.types;
using welvanix.core.framework.constants.logging;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.services;
using GalaSoft.MvvmLight.CommandWpf;
using LogLevel = welvanix.core.framework.constants.logging.LogLevel;

namespace welvanix.core.configuration.ui.viewModels
{
    public abstract class UnitConfigurationViewModel : ServiceManagerViewModel, IConfigurationState
    {
        /// <summary>
        /// Marker key that LoadConfigurationAsync adds to freshly created defaults;
        /// LoadConfigurationComplete turns it into IsDefaultConfiguration and removes it before
        /// HandleConfiguration sees the dictionary.
        /// </summary>
        private const string IsDefaultConfigurationTag = ":isDefaultConfiguration:";
        /// <summary>
        /// Null when unitName is null or no unit of that name exists; only the status message hooks
        /// check for null before using it.
        /// </summary>
        private readonly IUnitConfiguration unitConfiguration;

        protected UnitConfigurationViewModel(ServiceManager serviceManager, string unitName = null) : base(serviceManager)
        {
            // Ordinal, case-insensitive match on Name; if several units match, the first one
            // returned wins.
            unitConfiguration = unitName == null
                ? null
                : serviceManager.GetFeature<IConfigurationManager>()
                    .GetUnitConfigurations()
                    .FirstOrDefault(uc => string.Equals(uc.Name, unitName,
                        StringComparison.OrdinalIgnoreCase));

            UnitName = unitName;
            // Falls back to 0 when no unit configuration was found.
            Order = unitConfiguration?.Order ?? 0;

            RefreshCommand = new RelayCommand(RefreshExecute, RefreshCanExecute);
            SaveConfigurationCommand = new RelayCommand(SaveConfigurationExecute, SaveConfigurationCanExecute);
            NavigateBackCommand = new RelayCommand(NavigateBackExecute, NavigateBackCanExecute);
            NavigateNextCommand = new RelayCommand(NavigateNextExecute, NavigateNextCanExecute);
            // No CanExecute delegate, so acknowledging stays enabled in every state.
            AcknowledgeDefaultConfigurationCommand = new RelayCommand(AcknowledgeDefaultConfigurationExecute);
        }

        public string UnitName { get; protected set; }

        public int Order { get; protected set; }

        /// <summary>
        /// Results are stored before the state is set, so the ErrorStatusMessage coercion already
        /// sees them when ConfigurationStateChanged subscribers run.
        /// </summary>
        protected virtual void HandleCheckConfigurationStateResults(
            Dictionary<string, LanguageStringData> results)
        {
            ConfigurationTestResults = results;
            ConfigurationState = GetConfigurationStateFromResults(results);
        }

        /// <summary>
        /// Any non-null message counts as a failure. For example, {a: null, b: m} gives Fail, while
        /// all-null or empty results give Pass.
        /// </summary>
        protected virtual ConfigurationState GetConfigurationStateFromResults(
            Dictionary<string, LanguageStringData> results)
        {
            return results.Values.Any(v => v != null) ? ConfigurationState.Fail : ConfigurationState.Pass;
        }

        protected override void OnIsLoadingChanged(bool oldValue, bool newValue)
        {
            // Re-runs the ConfigurationState coercion so an override of OnConfigurationStateCoerce
            // can react to the new IsLoading; the base coercion returns the value unchanged.
            this.CoerceValue(ConfigurationStateProperty);
            
            RefreshCommand.TryRaiseCanExecuteChanged();
            SaveConfigurationCommand.TryRaiseCanExecuteChanged();
            NavigateBackCommand.TryRaiseCanExecuteChanged();
            NavigateNextCommand.TryRaiseCanExecuteChanged();
        }

        public ICommand RefreshCommand { get; }

        public ICommand SaveConfigurationCommand { get; }

        public ICommand NavigateBackCommand { get; }

        public ICommand NavigateNextCommand { get; }
        
        public ICommand AcknowledgeDefaultConfigurationCommand { get; }

        #region Properties

        /// <summary>
        /// Set when the loaded settings were freshly created defaults; each change re-raises
        /// SaveConfiguration CanExecute, which derived steps may block while this is true.
        /// </summary>
        public static readonly DependencyProperty IsDefaultConfigurationProperty =
            DependencyProperty.Register("IsDefaultConfiguration", typeof(bool), typeof(UnitConfigurationViewModel),
                new PropertyMetadata(false, (d, e) => ((UnitConfigurationViewModel)d).onIsDefaultConfigurationChanged()));

        public bool IsDefaultConfiguration
        {
            get => (bool)GetValue(IsDefaultConfigurationProperty);
            set => SetValue(IsDefaultConfigurationProperty, value);
        }
        
        void onIsDefaultConfigurationChanged()
        {
            SaveConfigurationCommand.TryRaiseCanExecuteChanged();
        }
        
        public static readonly DependencyProperty SummaryItemsProperty =
            DependencyProperty.Register("SummaryItems", typeof(ICollection<SummaryData>), typeof(UnitConfigurationViewModel),
                new PropertyMetadata(null));

        public ICollection<SummaryData> SummaryItems
        {
            get => (ICollection<SummaryData>)GetValue(SummaryItemsProperty);
            set => SetValue(SummaryItemsProperty, value);
        }

        /// <summary>
        /// Each new results dictionary re-coerces ErrorStatusMessage, whose value is derived from
        /// these results.
        /// </summary>
        public static readonly DependencyProperty ConfigurationTestResultsProperty =
            DependencyProperty.Register("ConfigurationTestResults", typeof(Dictionary<string, LanguageStringData>), typeof(UnitConfigurationViewModel),
                new PropertyMetadata(null, (d, e) => ((UnitConfigurationViewModel)d).onConfigurationTestResultsChanged((Dictionary<string, LanguageStringData>)e.NewValue)));

        public Dictionary<string, LanguageStringData> ConfigurationTestResults
        {
            get => (Dictionary<string, LanguageStringData>)GetValue(ConfigurationTestResultsProperty);
            set => SetValue(ConfigurationTestResultsProperty, value);
        }

        void onConfigurationTestResultsChanged(Dictionary<string, LanguageStringData> newValue) => CoerceValue(ErrorStatusMessageProperty);

        /// <summary>
        /// Starts as Unknown; the change callback notifies subscribers and refreshes commands, and
        /// the coerce callback lets derived classes replace the stored value.
        /// </summary>
        public static readonly DependencyProperty ConfigurationStateProperty =
            DependencyProperty.Register("ConfigurationState", typeof(ConfigurationState), typeof(UnitConfigurationViewModel),
                new PropertyMetadata(ConfigurationState.Unknown, 
                    (d, e) => ((UnitConfigurationViewModel)d).OnConfigurationStateChanged((ConfigurationState)e.OldValue, (ConfigurationState)e.NewValue),
                    (d, basevalue) => ((UnitConfigurationViewModel)d).OnConfigurationStateCoerce((ConfigurationState)basevalue)));

        public ConfigurationState ConfigurationState
        {
            get => (ConfigurationState)GetValue(ConfigurationStateProperty);
            set => SetValue(ConfigurationStateProperty, value);
        }

        protected virtual ConfigurationState OnConfigurationStateCoerce(ConfigurationState baseValue)
        {
            return baseValue;
        }

        protected virtual void OnConfigurationStateChanged(ConfigurationState oldValue, ConfigurationState newValue)
        {
            // Subscribers are told first, then each command re-evaluates CanExecute against the
            // new state.
            ConfigurationStateChanged(newValue);
            
            RefreshCommand.TryRaiseCanExecuteChanged();
            SaveConfigurationCommand.TryRaiseCanExecuteChanged();
            NavigateBackCommand.TryRaiseCanExecuteChanged(); 
            NavigateNextCommand.TryRaiseCanExecuteChanged();
        }

        public static readonly DependencyProperty StatusMessageProperty =
            DependencyProperty.Register("StatusMessage", typeof(StatusMessage), typeof(UnitConfigurationViewModel),
                new PropertyMetadata(null));

        public StatusMessage StatusMessage
        {
            get => (StatusMessage)GetValue(StatusMessageProperty);
            set => SetValue(StatusMessageProperty, value);
        }

        /// <summary>
        /// The coerce callback ignores the assigned value, so this property always reflects the
        /// first failure in ConfigurationTestResults.
        /// </summary>
        public static readonly DependencyProperty ErrorStatusMessageProperty =
            DependencyProperty.Register("ErrorStatusMessage", typeof(StatusMessage), typeof(UnitConfigurationViewModel),
                new PropertyMetadata(null, null, (d, basevalue) => ((UnitConfigurationViewModel)d).onErrorStatusMessageCoerce()));

        public StatusMessage ErrorStatusMessage
        {
            get => (StatusMessage)GetValue(ErrorStatusMessageProperty);
            set => SetValue(ErrorStatusMessageProperty, value);
        }

        object onErrorStatusMessageCoerce()
        {
            // Null or empty results give no error message.
            if (ConfigurationTestResults == null || ConfigurationTestResults.Count <= 0) {return null;}

            // The dictionary's enumeration order decides which failure counts as first; for
            // example, {a: null, b: m1, c: m2} yields an Error-level message carrying m1.
            var firstFailure = ConfigurationTestResults?.Select(kvp => kvp.Value).FirstOrDefault(v => v != null);

            if (firstFailure != null)
            {
                return new StatusMessage(Convert.ToInt32(LogLevel.Error), firstFailure);
            }

            return null;
        }
        #endregion

        #region  Commands

        /// <summary>
        /// Refresh is blocked while loading or while a test is running.
        /// </summary>
        protected virtual bool RefreshCanExecute() => !IsLoading && ConfigurationState != ConfigurationState.Checking;

        protected virtual void RefreshExecute()
        {
            // Both calls start background work and return at once, so their completions arrive
            // separately on the UI context.
            LoadConfiguration();
            CheckConfigurationState();
        }

        protected virtual bool SaveConfigurationCanExecute()
        {
            return !IsLoading && ConfigurationState != ConfigurationState.Checking;
        }

        protected virtual void SaveConfigurationExecute()
        {
            SaveConfiguration();
        }

        protected virtual bool NavigateBackCanExecute() => !IsLoading && ConfigurationState != ConfigurationState.Checking;

        protected virtual void NavigateBackExecute() => Navigate(NavigationDirection.Back);
        
        /// <summary>
        /// Next is enabled only after a test has passed and nothing is loading.
        /// </summary>
        protected virtual bool NavigateNextCanExecute() => !IsLoading && ConfigurationState == ConfigurationState.Pass;

        protected virtual void NavigateNextExecute() => Navigate(NavigationDirection.Next);

        protected virtual void AcknowledgeDefaultConfigurationExecute()
        {
            IsDefaultConfiguration = false;
        }

        #endregion

        public virtual void CheckConfigurationState()
        {
            // Re-entrancy guard: a call made while a test is already running does nothing.
            if (ConfigurationState == ConfigurationState.Checking) { return; }

            IsLoading = true;
            ConfigurationState = ConfigurationState.Checking;

            // Captured on the calling thread; FromCurrentSynchronizationContext throws
            // InvalidOperationException if that thread has no synchronization context.
            var uiScheduler = TaskScheduler.FromCurrentSynchronizationContext();

            System.Threading.Tasks.Task.Factory
                .StartNew(CheckConfigurationStateAsync)
                .ContinueWith(CheckConfigurationStateComplete, uiScheduler);
        }

        protected virtual Dictionary<string, LanguageStringData> CheckConfigurationStateAsync()
        {
            // Runs on a worker thread, and progress is reported through
            // OnCheckConfigurationStateProgress.
            var results = unitConfiguration.TestCurrentConfiguration(OnCheckConfigurationStateProgress);

            return results;
        }

        protected virtual void CheckConfigurationStateComplete(System.Threading.Tasks.Task<Dictionary<string, LanguageStringData>> task)
        {
            // Runs on the captured context, so dependency properties can be set here.
            IsLoading = false;
            // A test that throws is logged and marks the step as failed.
            if (task.IsFaulted)
            {
                LogError("Unable to test UnitConfiguration: " + task.Exception.GetBaseException().Message);
                ConfigurationState = ConfigurationState.Fail;
            }
            else
            {
                // Result is read only after a successful run; this sets the test results and
                // derives the state from them.
                HandleCheckConfigurationStateResults(task.Result);
            }
            
            // Clears any progress message left from the check.
            StatusMessage = null;
        }

        /// <summary>
        /// Empty hook that derived classes can override to show progress.
        /// </summary>
        protected virtual void OnCheckConfigurationStateProgress(TimeSpan obj)
        {

        }

        protected virtual void LoadConfiguration()
        {
            IsLoading = true;

            // The explicit Default scheduler and LongRunning keep the load off the UI scheduler,
            // even when this is called from a continuation that runs on it, such as
            // SaveConfigurationComplete.
            System.Threading.Tasks.Task
                .Factory
                .StartNew(LoadConfigurationAsync, System.Threading.CancellationToken.None,
                    System.Threading.Tasks.TaskCreationOptions.LongRunning, System.Threading.Tasks.TaskScheduler.Default)
                .ContinueWith(LoadConfigurationComplete, TaskScheduler.FromCurrentSynchronizationContext());
        }

        protected virtual Dictionary<string, object> LoadConfigurationAsync()
        {
            Dictionary<string, object> configuration = null;

            try
            {
                // A failed load is only logged, and the code then falls through to the defaults
                // below.
                configuration = unitConfiguration.LoadCurrentConfiguration();
            }
            catch (Exception exp)
            {
                LogWarning("Unable to load UnitConfiguration: ", exp.Message);
            }

            // Null or empty stored settings are replaced by defaults and tagged, so the view can
            // ask the user to acknowledge them.
            if (configuration == null || configuration.Count <= 0)
            {
                configuration = unitConfiguration.CreateDefaultConfiguration();

                configuration.Add(IsDefaultConfigurationTag, true);
            }

            return configuration;
        }

        protected virtual void LoadConfigurationComplete(System.Threading.Tasks.Task<Dictionary<string, object>> task)
        {
            IsLoading = false;

            // Result rethrows, wrapped in an AggregateException, if the load task faulted, for
            // example when CreateDefaultConfiguration throws.
            Dictionary<string, object> configuration = task.Result;

            if (configuration.ContainsKey(IsDefaultConfigurationTag))
            {
                IsDefaultConfiguration = true; 
                configuration.Remove(IsDefaultConfigurationTag);
            }
            
            HandleConfiguration(configuration);
        }

        protected virtual void HandleConfiguration(Dictionary<string, object> configuration)
        {
            // A null configuration is logged but still passed to GetSummary.
            if (configuration == null) { LogError("No configuration received. Unable to initialize configuration form."); }

            SummaryItems = unitConfiguration.GetSummary(configuration);
        }

        /// <summary>
        /// Derived steps return only the keys their form edits; SaveConfigurationAsync merges these
        /// over the stored settings.
        /// </summary>
        protected abstract Dictionary<string, object> PrepareConfiguration();
        
        protected virtual void SaveConfiguration()
        {
            // Clearing the state, messages and old results first makes the commands and error
            // display reflect the save in progress.
            IsLoading = true;
            ConfigurationState = ConfigurationState.Checking;
            StatusMessage = null;
            ConfigurationTestResults = null;
            
            // The processor is attached before the task starts, so messages reported during
            // TestAndSaveConfiguration reach StatusMessage.
            enableStatusMessageProcessing();

            // Built on the owning thread because it reads dependency properties, then passed to
            // the task as its state object.
            var configuration = PrepareConfiguration();

            System.Threading.Tasks.Task.Factory
                .StartNew(config => SaveConfigurationAsync((Dictionary<string, object>)config), configuration)
                .ContinueWith(SaveConfigurationComplete, TaskScheduler.FromCurrentSynchronizationContext());
        }

        protected virtual Dictionary<string, LanguageStringData> SaveConfigurationAsync(
            Dictionary<string, object> newConfiguration)
        {
            //Merge configuration
            var configuration = unitConfiguration.LoadCurrentConfiguration()
                                ?? unitConfiguration.CreateDefaultConfiguration();

            // Example: stored {a: 1, b: 2} and new {b: 3} merge to {a: 1, b: 3}; keys present only
            // in the new set are added.
            foreach (var key in newConfiguration.Keys)
            {
                configuration[key] = newConfiguration[key];
            }

            //Test and save configuration
            var results = unitConfiguration.TestAndSaveConfiguration(configuration, SaveConfigurationProgress);

            return results;
        }

        protected virtual void SaveConfigurationComplete(System.Threading.Tasks.Task<Dictionary<string, LanguageStringData>> task)
        {
            // Detaching first stops further status reports from this save before the state
            // changes.
            disableStatusMessageProcessing();
            IsLoading = false;

            if (task.IsFaulted)
            {
                LogError("Unable to save UnitConfiguration: " + task.Exception.GetBaseException().Message);
                ConfigurationState = ConfigurationState.Fail;
                // Reloads even after a fault, so the form is refilled from the stored settings.
                LoadConfiguration();
                return;
            }

            HandleCheckConfigurationStateResults(task.Result);

            // Reloading refreshes SummaryItems and the derived step's fields from what is now
            // stored.
            LoadConfiguration();
        }

        /// <summary>
        /// Empty hook that derived classes can override to show save progress.
        /// </summary>
        protected virtual void SaveConfigurationProgress(TimeSpan obj)
        {

        }

        void enableStatusMessageProcessing()
        {
            if (unitConfiguration == null) { return; }

            unitConfiguration.StatusMessageProcessor = statusMessageProcessor;
        }

        void disableStatusMessageProcessing()
        {
            if (unitConfiguration == null) { return; }

            unitConfiguration.StatusMessageProcessor = null;
        }

        /// <summary>
        /// Called from the worker thread during a save; Dispatcher.Invoke blocks that thread until
        /// StatusMessage is set on the owning thread. Null messages are dropped.
        /// </summary>
        void statusMessageProcessor(int logLevel, LanguageStringData message)
        {
            if (message == null) { return; }

            this.Dispatcher.Invoke(() => { StatusMessage = new StatusMessage(logLevel, message); });
        }

        /// <summary>
        /// Both events start with an empty handler, so raising them needs no null check.
        /// </summary>
        public event Action<NavigationDirection> Navigate = c => { };
        
        public event Action<ConfigurationState> ConfigurationStateChanged = c => { };
    }
}
