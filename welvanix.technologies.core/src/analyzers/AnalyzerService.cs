/*
 * Base service for analyzers. At the register run level it adds itself to the analyzer registry
 * under its AnalyzerId. It also turns loosely typed configuration objects into a typed form by
 * serializing and then deserializing them. Conversion needs the serializer, which is injected at
 * the load run level, so it works only after that point.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.serialization;
using welvanix.core.framework.services;
using welvanix.technologies.core.interfaces.analysis;
using welvanix.technologies.core.interfaces.connector;
using System;

namespace welvanix.technologies.core.analyzers
{
    public abstract class AnalyzerService : Service, IAnalyzer
    {
        /// <summary>
        /// Guards the pair of last input and last converted result so that concurrent callers never
        /// see one updated without the other.
        /// </summary>
        readonly object access = new object();
        object lastConvertedAnalyzerConfiguration;
        object lastInputAnalyzerConfiguration;

        [InjectedService(RunLevel.Register)]
        IAnalyzerRegistry analyzerRegistry;

        [InjectedService(RunLevel.Load)]
        protected IObjectSerializer objectSerializer;

        [InjectedService(RunLevel.Startup)]
        protected ITechnologyConnectorRegistry technologyConnectorRegistry;

        public abstract string AnalyzerId { get; }

        protected override void Register()
        {
            base.Register();

            analyzerRegistry.RegisterAnalyzer(AnalyzerId, this);
        }

        protected TAnalyzerConfigurationData ConvertAnalyzerConfiguration<TAnalyzerConfigurationData>(Object analyzerConfiguration)
        {
            lock (access)
            {
                // The cache hit uses reference identity, not value equality: passing the same
                // object again returns the earlier result without a serializer round trip, while a
                // new but equal object is converted again. The cast assumes the same type argument
                // as the call that filled the cache.
                if (analyzerConfiguration == lastInputAnalyzerConfiguration)
                    return (TAnalyzerConfigurationData)lastConvertedAnalyzerConfiguration;

                lastInputAnalyzerConfiguration = analyzerConfiguration;

                // The serialize/deserialize round trip yields a fresh instance of the target type,
                // which is stored as the cached result in the same expression.
                return (TAnalyzerConfigurationData)(lastConvertedAnalyzerConfiguration = (objectSerializer.Deserialize<TAnalyzerConfigurationData>(objectSerializer.Serialize(analyzerConfiguration, true), true)));
            }
        }
    }
}
