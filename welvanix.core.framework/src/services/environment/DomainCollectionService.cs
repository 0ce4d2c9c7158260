/*
 * Builds a list of Active Directory domains from up to five configurable sources and caches it,
 * rebuilding it at most once per configured number of minutes. GetDomains checks the cache age
 * under a lock and, when it is stale, calls updateDomains. That method runs every collector on its
 * own thread through parallelForEach, and all of them write into one shared concurrent dictionary
 * keyed by domain name. Most lookup errors are caught and logged inside the collectors, so a
 * failing source only leaves its own domains out. When all threads have finished, the dictionary's
 * values replace the cached array in a single assignment.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.interfaces.threads;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Threading;

namespace welvanix.core.framework.services.environment
{
    public sealed class DomainCollectionService : Service, IDomainCollection, IFeature
    {
        [InjectedService(RunLevel.Load)]
        private IApplicationConfiguration applicationConfiguration;

        [InjectedService(RunLevel.Load)]
        private ICurrentTime currentTime;

        [InjectedService(RunLevel.Load)]
        private IThreadCreator threadCreator;

        /// <summary>
        /// Starts empty and is replaced as a whole by updateDomains, so callers of GetDomains
        /// receive the same array instance until the next refresh.
        /// </summary>
        private Domain[] domains = Array.Empty<Domain>();

        private readonly object access = new object();
        /// <summary>
        /// MinValue plus any number of minutes is earlier than the current time, so the first
        /// GetDomains call always triggers a collection.
        /// </summary>
        private DateTime lastUpdateTime = DateTime.MinValue;

        public Domain[] GetDomains()
        {
            lock (access)
            {
                // The default of 1440 minutes means a refresh once a day. The whole collection
                // runs inside the lock, so concurrent callers wait for it instead of starting a
                // second update.
                if (lastUpdateTime.AddMinutes(applicationConfiguration.GetValue("domains.updateMinutes", 1440)) < currentTime.GetCurrentUtcTime())
                {
                    updateDomains();
                    // The timestamp is taken after collection ends, so the interval is measured
                    // from the end of the last update rather than from its start.
                    lastUpdateTime = currentTime.GetCurrentUtcTime();
                }
                return domains;
            }
        }

        private void updateDomains()
        {
            // Ignoring case merges the same domain reported by several sources under one key, and
            // the last writer wins. Computer and forest domains are keyed by Domain.Name, while
            // trusted and manual ones are keyed by the name they were requested with.
            var domains = new ConcurrentDictionary<string, Domain>(StringComparer.OrdinalIgnoreCase);

            var actions = new Action<ConcurrentDictionary<string, Domain>>[] { collectComputerDomain, collectForestDomains, collectComputerDomainTrustedDomains, collectForestTrustedDomains, collectManualDomains };
            // Returns only after every collector thread has finished, so the dictionary is
            // complete before it is read below.
            parallelForEach(actions, domainCollectAction => domainCollectAction(domains), "Update AD-Domains");

            this.domains = domains.Values.ToArray();
        }

        private void collectComputerDomain(ConcurrentDictionary<string, Domain> domains)
        {
            // Enabled by default.
            if (applicationConfiguration.GetValue("domains.includeComputerDomain", true))
            {
                try
                {
                    var currentComputerDomain = Domain.GetComputerDomain();
                    LogDebug("Current computer domain name = " + currentComputerDomain.Name);
                    domains[currentComputerDomain.Name] = currentComputerDomain;
                }
                catch (Exception exception)
                {
                    LogWarning("Error while getting current computer domain: " + exception.Message);
                }
            }
        }

        private void collectForestDomains(ConcurrentDictionary<string, Domain> domains)
        {
            // Unlike the other sources, this one is disabled unless configured.
            if (applicationConfiguration.GetValue("domains.includeForestDomains", false))
            {
                try
                {
                    using (var currentForest = Forest.GetCurrentForest())
                    {
                        try
                        {
                            // The forest's domain collection is copied into an array first, so the
                            // parallel threads do not enumerate the live collection.
                            var forestDomains = currentForest.Domains.OfType<Domain>().ToArray();
                            parallelForEach(forestDomains, domain => domains[domain.Name] = domain, "Collect Forest domains");
                        }
                        catch (Exception exception)
                        {
                            LogWarning("Error while enumerating forest domains: " + exception.Message);
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Failing to get the forest itself is logged as an error, whereas a failure to
                    // enumerate its domains only produces a warning.
                    LogError("Error while getting forest: " + exception.Message);
                }
            }
        }

        private void collectComputerDomainTrustedDomains(ConcurrentDictionary<string, Domain> domains)
        {
            if (applicationConfiguration.GetValue("domains.includeComputerDomainTrustedDomains", true))
            {
                try
                {
                    var currentComputerDomain = Domain.GetComputerDomain();
                    LogDebug("Current computer domain name = " + currentComputerDomain.Name);
                    try
                    {
                        // Only names reachable through outbound or bidirectional trusts are
                        // returned; see getTrustedDomainNames.
                        var trustedDomainNames = getTrustedDomainNames(currentComputerDomain.GetAllTrustRelationships());
                        parallelForEach(trustedDomainNames, domainName =>
                        {
                            try
                            {
                                // Each trusted name is resolved on its own thread. A name that
                                // cannot be resolved is logged and skipped without affecting the
                                // others.
                                var domain = Domain.GetDomain(new DirectoryContext(DirectoryContextType.Domain, domainName));
                                domains[domainName] = domain;
                            }
                            catch (Exception exception)
                            {
                                LogWarning("Error while getting domain object for trusted domain name " + domainName + ": " + exception.Message);
                            }
                        }, "Collect computer trusted domains");
                    }
                    catch (Exception exception)
                    {
                        LogWarning("Error while collecting trust relations from current computer domain: " + exception.Message);
                    }
                }
                catch (Exception exception)
                {
                    LogWarning("Error while getting current computer domain: " + exception.Message);
                }
            }
        }

        private void collectForestTrustedDomains(ConcurrentDictionary<string, Domain> domains)
        {
            if (applicationConfiguration.GetValue("domains.includeForestTrustedDomains", true))
            {
                try
                {
                    var currentForest = Forest.GetCurrentForest();
                    LogDebug("Current forest name = " + currentForest.Name);
                    try
                    {
                        // A forest trust contributes every domain listed in the trusted forest,
                        // not just the forest's own name.
                        var trustedDomainNames = getTrustedDomainNames(currentForest.GetAllTrustRelationships());
                        parallelForEach(trustedDomainNames, domainName =>
                        {
                            try
                            {
                                var domain = Domain.GetDomain(new DirectoryContext(DirectoryContextType.Domain, domainName));
                                domains[domainName] = domain;
                            }
                            catch (Exception exception)
                            {
                                LogWarning("Error while getting domain object for trusted domain name " + domainName + ": " + exception.Message);
                            }
                        }, "Collect forest trusted domains");
                    }
                    catch (Exception exception)
                    {
                        LogWarning("Error while collecting trust relations from current computer domain: " + exception.Message);
                    }
                }
                catch (Exception exception)
                {
                    LogWarning("Error while getting current computer domain: " + exception.Message);
                }
            }
        }

        private void collectManualDomains(ConcurrentDictionary<string, Domain> domains)
        {
            // Splits on commas and semicolons, drops empty pieces and trims the rest. For example,
            // "a.local; b.local,,c.local" yields three names. An empty setting yields none, so
            // parallelForEach returns at once.
            var manuallyConfiguredDomains = applicationConfiguration.GetValue("domains.includeDomains", string.Empty).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(domainName => domainName.Trim()).ToArray();
            parallelForEach(manuallyConfiguredDomains, manualDomainName =>
            {
                try
                {
                    var domain = Domain.GetDomain(new DirectoryContext(DirectoryContextType.Domain, manualDomainName));
                    domains[manualDomainName] = domain;
                }
                catch (Exception exception)
                {
                    LogWarning("Error while getting domain object for manual name " + manualDomainName + ": " + exception.Message);
                }
            }, "collect manual configured domains");
        }


        /// <summary>
        /// Keeps only bidirectional and outbound trusts, so inbound-only trusts are skipped. A
        /// forest trust adds the DNS name of each domain in the trusted forest, and any other trust
        /// adds its target name. The case-insensitive set removes duplicates that arrive through
        /// several trusts.
        /// </summary>
        private string[] getTrustedDomainNames(TrustRelationshipInformationCollection trustRelationships)
        {
            var trustedDomainNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var relationInformation in trustRelationships.OfType<TrustRelationshipInformation>())
            {
                if (relationInformation.TrustDirection == TrustDirection.Bidirectional || relationInformation.TrustDirection == TrustDirection.Outbound)
                {
                    if (relationInformation is ForestTrustRelationshipInformation forestTrust)
                    {
                        foreach (ForestTrustDomainInformation forestTrustDomain in forestTrust.TrustedDomainInformation)
                        {
                            trustedDomainNames.Add(forestTrustDomain.DnsName);
                        }
                    }
                    else
                    {
                        trustedDomainNames.Add(relationInformation.TargetName);
                    }
                }
            }

            return trustedDomainNames.ToArray();
        }

        /// <summary>
        /// Starts one thread per item and returns only when all of them have ended. Each thread
        /// sets the event when it finishes so the wait loop wakes early; otherwise the loop polls
        /// every 50 ms.
        /// </summary>
        private void parallelForEach<TItem>(IEnumerable<TItem> enumerable, Action<TItem> action, string name)
        {
            var threads = new List<Thread>();
            // The event is disposed only after every thread has been joined, so no thread can call
            // Set on a disposed event.
            using (var stop = new AutoResetEvent(false))
            {
                foreach (var item in enumerable)
                {
                    var thread = threadCreator.CreateParameterizedThread<TItem>(parameter =>
                    {
                        try
                        {
                            action(parameter);
                        }
                        finally
                        {
                            // Set runs in finally, so a thread whose action throws still wakes the
                            // waiting loop.
                            stop.Set();
                        }
                    }, true, ThreadPriority.Normal, name);
                    thread.Start(item);
                    threads.Add(thread);
                }
                // Join(0) is the actual completion test. An AutoResetEvent keeps only one pending
                // signal, so several threads finishing together can wake the loop just once, and
                // the event alone cannot be counted on.
                while (threads.Any(thread => !thread.Join(0)))
                {
                    stop.WaitOne(50);
                }
            }
        }
    }
}
