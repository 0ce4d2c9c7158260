#region Using Directives

using System.Linq;

using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.core.framework.services;
using welvanix.technologies.core.interfaces.accounts;
using welvanix.technologies.core.interfaces.analysis;

#endregion

namespace welvanix.technologies.core.services.analysis
{
    /// <summary>
    ///   <para>
    ///   Provides a base class for analyzer configuration handlers that convert an analyzer configuration from the form in which a configuration is stored
    ///   to a format optimized for execution.
    /// </para>
    /// </summary>
    public abstract class AnalyzerConfigurationHandlerService<TAnalyzerConfiguration> : Service, IAnalyzerConfigurationHandler where TAnalyzerConfiguration : class
    {
        #region protected fields

        [InjectedService(RunLevel.Load)]
        protected IAccountReferenceUtility accountReferenceUtility;

        [InjectedService(RunLevel.Register)]
        protected IAnalyzerConfigurationHandlerRegistry analyzerConfigurationHandlerRegistry;

        #endregion
        #region Public methods

        /// <summary>
        ///   <para>Prepares an analyzer configuration for usage.</para>
        /// </summary>
        /// <remarks>
        ///   <para>
        ///     Converts the configuration of an analyzer that is read from the configuration store into an optimized format.
        ///   </para>
        /// </remarks>
        public object PrepareAnalyzerConfiguration(object analyzerConfiguration)
        {
            // If conversion to the typed form yields null, or the preparation step returns null,
            // the original untyped configuration is returned unchanged.
            var preparedAnalyzerConfiguration = analyzerConfiguration == null ? null : analyzerConfiguration.Convert<TAnalyzerConfiguration>();
            if (preparedAnalyzerConfiguration != null)
            {
                preparedAnalyzerConfiguration = PrepareAnalyzerConfiguration(preparedAnalyzerConfiguration);
            } 
            return preparedAnalyzerConfiguration ?? analyzerConfiguration;
        }

        protected virtual TAnalyzerConfiguration PrepareAnalyzerConfiguration(TAnalyzerConfiguration analyzerConfiguration)
        {
            return analyzerConfiguration;
        }

        protected AccountReferenceData[] BuildAccountReferences(string[] configuredAccountReferences, int[] accountReferenceTypes)
        {
            return accountReferenceUtility.BuildAccountReferences(configuredAccountReferences, accountReferenceTypes);
        }

        #endregion

        #region Protected Properties

        protected abstract string AnalyzerId { get; }

        #endregion

        #region Protected Functions

        /// <summary>
        /// Called by the service manager on service registration.
        /// </summary>
        /// <remarks>
        /// This function has to be overridden in inherited services to initialize fields that need the overall service configuration.
        /// The inherited method from the base class has to be called before any initialization code.
        /// This function is guaranteed to be invoked in topological maximum first order and may thus use fields set by services that it is dependent upon.
        /// </remarks>
        protected override void Register()
        {
            base.Register();
            // Handlers are registered under AnalyzerId, which has to match the analyzer keys in
            // the task's configuration.
            analyzerConfigurationHandlerRegistry.RegisterAnalyzerConfigurationHandler(AnalyzerId, this);
        }

        #endregion        
    }
}
