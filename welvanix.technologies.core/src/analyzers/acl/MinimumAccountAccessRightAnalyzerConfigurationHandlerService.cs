/*
 * Fills in the configuration's TechnologyMinimumAces table, keyed by technology id, which
 * MinimumAccountAccessRightAnalyzerService reads to decide which entries each ACL must hold. After
 * the base preparation, when no table was given, it reads the configured category once. It then
 * asks each entry-point technology's access right connector to turn that category into a rights
 * string. For each technology that yields rights, it stores one allow entry per configured
 * account.
 */
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.interfaces;
using welvanix.technologies.core.interfaces.connector;
using welvanix.technologies.core.services.analysis;
using welvanix.core.framework.constants.io;

namespace welvanix.technologies.core.analyzers.acl
{
    /// <summary>
    /// Builds the per-technology minimum entries from the configured category, technologies and
    /// accounts when they have not been set explicitly.
    /// </summary>
    public sealed class MinimumAccountAccessRightAnalyzerConfigurationHandlerService : AnalyzerConfigurationHandlerService<MinimumAccountAccessRightAnalyzerConfigurationData>
    {
        protected override string AnalyzerId => MinimumAccountAccessRightAnalyzerService.Id;

        [InjectedService(RunLevel.Startup)]
        private IAccessRightCategoryStorage accessRightCategoryStorage;

        [InjectedService(RunLevel.Startup)]
        private ITechnologyConnectorRegistry technologyConnectorRegistry;

        protected override MinimumAccountAccessRightAnalyzerConfigurationData PrepareAnalyzerConfiguration(MinimumAccountAccessRightAnalyzerConfigurationData analyzerConfiguration)
        {
            // The base preparation runs first, so the checks below see the configuration it
            // returns.
            analyzerConfiguration = base.PrepareAnalyzerConfiguration(analyzerConfiguration);

            // Entries already present in TechnologyMinimumAces are kept as given; building them
            // needs a positive category id and both lists.
            if (analyzerConfiguration.TechnologyMinimumAces == null &&
                analyzerConfiguration.ConfiguredMinimumAccessRightCategoryId > 0 &&
                analyzerConfiguration.ConfiguredEntryPointTechnologyIds != null &&
                analyzerConfiguration.ConfiguredMinimumAccountReferences != null)
            {
                // Keys are technology ids; each value holds the entries the analyzer later
                // compares against an ACL of that technology.
                Dictionary<int, AccessControlListEntryData[]> technologyMinimumAces = new Dictionary<int, AccessControlListEntryData[]>();

                // The category is read once and reused for every technology in the loop.
                AccessRightCategoryData accessRightCategory = accessRightCategoryStorage.GetAccessRightCategory(analyzerConfiguration.ConfiguredMinimumAccessRightCategoryId);

                foreach (int entryPointTechnologyId in analyzerConfiguration.ConfiguredEntryPointTechnologyIds)
                {
                    // A technology with no registered connector, or a connector without an access
                    // right connector, is skipped and gets no key.
                    ITechnologyAccessRightConnector accessRightConnector = technologyConnectorRegistry.GetTechnologyConnector(entryPointTechnologyId)?.AccessRightConnector;

                    if (accessRightConnector != null)
                    {
                        // A category with an empty technology list applies to every technology.
                        if (accessRightCategory.TechnologyIds.Length == 0 || accessRightCategory.TechnologyIds.Contains(entryPointTechnologyId))
                        {
                            // The rights string comes from the connector, so the same category can
                            // map to different rights per technology; for technology 2 the
                            // analyzer later reads it with int.Parse.
                            string accessRightCategoryRights = accessRightConnector.GetCategoryRights(accessRightCategory);

                            // Technologies whose connector yields no rights for the category get
                            // no key, so the analyzer skips ACLs of those technologies.
                            if (!string.IsNullOrEmpty(accessRightCategoryRights))
                            {
                                List<AccessControlListEntryData> minimumAces = new List<AccessControlListEntryData>();

                                // If BuildAccountReferences yields no references, the technology
                                // still gets a key with an empty array, and the analyzer then
                                // proposes nothing for it.
                                foreach (AccountReferenceData accountReference in BuildAccountReferences(analyzerConfiguration.ConfiguredMinimumAccountReferences, new[] { 1 }))
                                {
                                    // Each account gets one explicit allow entry with purpose 0,
                                    // and both its rights and access mask are set to the category
                                    // rights.
                                    minimumAces.Add(new AccessControlListEntryData
                                    {
                                        Rights = accessRightCategoryRights,
                                        AccessMask = accessRightCategoryRights,
                                        AccessType = AccessControlListEntryTypes.AllowType,
                                        HierarchyFlags = ((byte)7).ToHierarchyFlags(),
                                        IsInherited = false,
                                        Purpose = 0,
                                        AccountReference = accountReference,
                                        ExtendedProperties = new Dictionary<string, string>()
                                    });
                                }

                                // The indexer is used instead of Add, so a technology id listed
                                // twice overwrites its earlier entries instead of throwing.
                                technologyMinimumAces[entryPointTechnologyId] = minimumAces.ToArray();
                            }
                        }
                    }
                }

                // The table is set even when it is empty, so a later preparation of the same
                // object sees a non-null table and does not rebuild it.
                analyzerConfiguration.TechnologyMinimumAces = technologyMinimumAces;
            }

            // The object returned by the base preparation is returned, with the table filled in
            // when it was built here.
            return analyzerConfiguration;
        }
    }
}
