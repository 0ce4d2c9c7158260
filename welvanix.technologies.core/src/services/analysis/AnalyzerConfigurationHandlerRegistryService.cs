#region Using Directives

using System.Collections.Generic;

using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;
using welvanix.technologies.core.interfaces.analysis;

#endregion

namespace welvanix.technologies.core.services.analysis
{
    /// <summary>
    ///   <para>
    ///   Implements analyzer configuration handler registry to query available analyzer configurations hanlders and register new ones.
    /// </para>
    /// </summary>
    public sealed class AnalyzerConfigurationHandlerRegistryService : Service, IAnalyzerConfigurationHandlerRegistry
    {
        #region Private constants

        /// <summary>
        /// Keyed by handler id. A later registration under the same id replaces the earlier
        /// handler.
        /// </summary>
        private readonly Dictionary<string, IAnalyzerConfigurationHandler> analyzerHandlers =
            new Dictionary<string, IAnalyzerConfigurationHandler>();
        
        #endregion

        #region Public methods

        /// <summary>
        ///   <para>Registers a analyzer configuration handler.</para>
        /// </summary>
        /// <remarks>
        ///   <para>
        ///     Registers a analyzer configuration handler, that converts the configuration read from the configuration store into an optimized format.
        ///   </para>
        /// </remarks>
        public void RegisterAnalyzerConfigurationHandler(string handlerId, IAnalyzerConfigurationHandler analyzerConfigurationHandler)
        {
            analyzerHandlers[handlerId] = analyzerConfigurationHandler;
        }

        /// <summary>
        ///   <para>Returns an analyzer configuration handler.</para>
        /// </summary>
        /// <remarks>
        ///   <para>
        ///     Returns an analyzer configuration handler.
        ///   </para>
        /// </remarks>
        public IAnalyzerConfigurationHandler GetAnalyzerConfigurationHandler(string handlerId)
        {
            // Returns null for unknown ids, so callers can skip steps that have no handler.
            return analyzerHandlers.TryGetValue(handlerId, out var handler) ? handler : null;
        }
       
        #endregion
    }
}
