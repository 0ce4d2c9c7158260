/*
 * Looks for unresolved accounts in an ACL and proposes fixes for them. It can replace an
 * unresolved owner with the configured new owner and remove each non-inherited ACE whose account
 * is unresolved. For technologies 1 and 2 the findings become modify actions with id 52; for any
 * other technology except 3 they become hints with id 2000; technology 3 and a null ACL are
 * skipped. The owner part and the ACE part run in separate try blocks, so an exception in one is
 * logged and the other still runs. Whether the owner change also covers children and documents is
 * gated by license values that are reread at most every 300 seconds. HandleReadOnlyObject converts
 * this analyzer's actions into hints 500.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.io;
using welvanix.technologies.core.data.scanner;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.licenses;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.modification;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;

namespace welvanix.technologies.core.analyzers.acl
{
    public sealed class UnresolvedAccountReferenceAnalyzerService :
        AccountBasedAccessControlListAnalyzerService<UnresolvedAccountReferenceAnalyzerConfigurationData>
    {
        public const string Id = "welvanix.analyzer.all.unresolvedAccountReference";

        /// <summary>
        /// The next four fields cache two license flags and the time each was last read. Because
        /// the times start at DateTime.MinValue, the first call to getCachedLicenseValue always
        /// reads the license.
        /// </summary>
        private bool enableChildrenOwnerValue = false;

        private bool enableDocumentOwnerValue = false;

        private DateTime enableChildrenOwnerTime = DateTime.MinValue;

        private DateTime enableDocumentOwnerTime = DateTime.MinValue;

        /// <summary>
        /// Supplies the UTC clock that getCachedLicenseValue uses to expire its cache.
        /// </summary>
        [InjectedService(RunLevel.Load)]
        private ICurrentTime currentTime = null!;

        [InjectedService(RunLevel.Startup)]
        private ILicenseStorage licenseStorage = null!;

        public override string AnalyzerId => Id;
        public override int AnalyzerOrder => 1;

        /// <summary>
        /// The parent ACL is never read, so none is requested.
        /// </summary>
        public override bool RequireParentAcl { get; } = false;

        /// <summary>
        /// Erzeugt Aktionen bzw. Hinweise für nicht auflösbare Besitzer und
        /// nicht auflösbare, nicht vererbte ACE's einer Ressource.
        /// </summary>
        protected override AnalyzerResultData[]? AnalyzeAccessControlList(DateTime scanStartTime,
            UnresolvedAccountReferenceAnalyzerConfigurationData? analyzerConfiguration, int parentId,
            AccessControlListData? parentAcl,
            AccessControlListData? acl, List<AnalyzerResultData> existingAnalyzerResults)
        {
            // The base result is discarded. Only the actions and hints gathered below are
            // returned.
            base.AnalyzeAccessControlList(scanStartTime, analyzerConfiguration, parentId, parentAcl, acl,
                existingAnalyzerResults);

            // A null ACL or technology 3 ends the analysis before either the owner check or the
            // ACE check runs.
            if (acl == null ||
                acl.TechnologyId == 3)
            {
                return null;
            }
            
            var actions = new List<ModifyActionData>();
            var hints = new List<AnalyzerHintData>();
            try
            {
                // An owner counts only when the account cache reports it unresolved at the scan
                // start time. It is also skipped when an earlier result, from any analyzer,
                // already proposes an owner change, which avoids conflicting owner actions.
                if (analyzerConfiguration.ReplaceOwners &&
                    acl.OwnerAccountReference != null &&
                    accountCache.IsUnresolved(scanStartTime, acl.OwnerAccountReference) &&
                    !ownerChangeActionExists(existingAnalyzerResults))
                {
                    
                    // Only technologies 1 and 2 receive an executable action. Every other
                    // technology that reaches this point gets a hint with the same explanation
                    // text.
                    if (acl.TechnologyId == 2 || acl.TechnologyId == 1)
                    {
                        // The value is laid out as [unresolved owner, configured new owner], and
                        // HandleReadOnlyObject reads it by index 0 and 1.
                        var parameters = new List<ModifyActionParameterData>
                        {
                            new ModifyActionParameterData
                            {
                                Name = "AclChangeOwner",
                                Value = new[]
                                {
                                    acl.OwnerAccountReference,
                                    analyzerConfiguration.NewOwner,
                                }
                            },
                        };
                        // When the license flag is false (false is also the default passed in),
                        // the parameter is left out entirely rather than set to false. The
                        // configured ModifyChildrenOwner value is sent only when the license
                        // allows it.
                        if (getCachedLicenseValue("UnresolvedAccountReferences.EnableChildrenOwner", false, ref enableChildrenOwnerTime, ref enableChildrenOwnerValue))
                        {
                            parameters.Add(new ModifyActionParameterData
                            {
                                Name = "AclChangeChildrenOwner",
                                Value = analyzerConfiguration.ModifyChildrenOwner
                            });
                        }
                        // Same gating for the documents owner, using its own cached flag and
                        // timestamp.
                        if (getCachedLicenseValue("UnresolvedAccountReferences.EnableDocumentsOwner", false, ref enableDocumentOwnerTime, ref enableDocumentOwnerValue))
                        {
                            parameters.Add(new ModifyActionParameterData
                            {
                                Name = "AclChangeDocumentsOwner",
                                Value = analyzerConfiguration.ModifyDocumentsOwner
                            });
                        }
                        actions.Add(new ModifyActionData
                        {
                            ActionId = 52,
                            SourceAnalyzer = Id,
                            Explanations = new[]
                            {
                                105.ToLanguageString(
                                    GetAccountDisplayName(ServiceManager, scanStartTime, acl.OwnerAccountReference),
                                    GetAccountDisplayName(ServiceManager, scanStartTime, analyzerConfiguration.NewOwner))
                            },
                            ActionParameters = parameters.ToArray(),
                        });
                    }
                    else
                    {
                        // The hint carries only the unresolved owner. The new owner appears solely
                        // in the explanation text.
                        hints.Add(new AnalyzerHintData
                        {
                            SourceAnalyzer = Id,
                            TechnologyId = acl.TechnologyId,
                            Explanations = new[]
                            {
                                105.ToLanguageString(GetAccountDisplayName(ServiceManager, scanStartTime,
                                    acl.OwnerAccountReference), GetAccountDisplayName(ServiceManager,
                                    scanStartTime, analyzerConfiguration.NewOwner))
                            },
                            HintId = 2000,
                            HintParameters = new Dictionary<string, object?>()
                            {
                                {"AccountReferences", new[] {acl.OwnerAccountReference}}
                            }
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Actions or hints added before the exception are kept, and the ACE check below
                // still runs.
                LogError(nameof(UnresolvedAccountReferenceAnalyzerService),
                    $"Error while analyzing ACL-Owner: {ex}");
            }

            try
            {
                if (analyzerConfiguration.RemoveAces)
                {
                    // Inherited ACEs are skipped. A null Aces array is treated as empty.
                    var aces = (acl.Aces ?? Array.Empty<AccessControlListEntryData>()).Where(a => !a.IsInherited)
                        .ToArray();
                    // One batch lookup for all ACE accounts. The returned flags are read by
                    // position, so flag i belongs to aces[i].
                    var unResolvedAccountReferences = accountCache.AreUnresolved(scanStartTime,
                        aces.Select(ace => ace.AccountReference).ToArray()
                    );
                    // Each unresolved ACE gets its own action or hint. Example: three unresolved
                    // ACEs on technology 2 produce three actions, each removing one ACE.
                    for (int i = 0; i < aces.Length; ++i)
                    {
                        // This per-ACE try means a failing entry skips only that entry and the
                        // loop continues.
                        try
                        {
                            var ace = aces[i];
                            if (unResolvedAccountReferences[i])
                            {
                                if (acl.TechnologyId == 2 || acl.TechnologyId == 1)
                                {
                                    actions.Add(new ModifyActionData
                                    {
                                        ActionId = 52,
                                        SourceAnalyzer = Id,
                                        Explanations = new[] {114.ToLanguageString(ace.AccountReference.Id)},
                                        ActionParameters = new[]
                                        {
                                            new ModifyActionParameterData
                                            {
                                                Name = "AclRemoveAces",
                                                Value = new[]
                                                {
                                                    ace
                                                }
                                            },
                                        },
                                    });
                                }
                                else
                                {
                                    hints.Add(new AnalyzerHintData
                                    {
                                        SourceAnalyzer = Id,
                                        TechnologyId = acl.TechnologyId,
                                        Explanations = new[]
                                        {
                                            114.ToLanguageString(ace.AccountReference.Id)
                                        },
                                        HintId = 2000,
                                        HintParameters = new Dictionary<string, object?>()
                                        {
                                            {"ACE", ace}
                                        }
                                    });
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            LogError(nameof(UnresolvedAccountReferenceAnalyzerService),
                                $"Error while analyzing ACL-ACE: {ex}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogError(nameof(UnresolvedAccountReferenceAnalyzerService),
                    $"Error while analyzing ACL-ACEs: {ex}");
            }

            // Null is returned only when neither check produced anything.
            if (!(actions.Count > 0) && !(hints.Count > 0))
            {
                return null;
            }

            return new[]
            {
                new AnalyzerResultData
                {
                    // The owner finding and all ACE findings are combined into one result with
                    // description 112.
                    Description = 112.ToLanguageString(),
                    Actions = actions.ToArray(),
                    Hints = hints.ToArray(),
                }
            };
        }

        /// <summary>
        /// Wandelt die Aktionen dieses Analyzers in Hinweise um und entfernt die Aktionen
        /// </summary>
        protected override void HandleReadOnlyObject(
            AnalyzerResultData analyzerResult,
            UnresolvedAccountReferenceAnalyzerConfigurationData analyzerConfiguration,
            ResourceData resource)
        {
            // Text 105 marks an owner change and text 114 marks an ACE removal. Each becomes a
            // hint 500, and all of this analyzer's actions are removed at the end. Unlike the
            // owner analyzer, text 118 here receives the account references themselves, not
            // display names.
            var generatedHints = new List<AnalyzerHintData>();
            foreach (var action in analyzerResult.Actions.Where(action => action.SourceAnalyzer.Equals(Id)))
            {
                if (action.Explanations?.FirstOrDefault()?.Id == 105)
                {
                    // Expects the [unresolved owner, new owner] layout. First throws if no
                    // AclChangeOwner parameter exists.
                    var accountReferences = (AccountReferenceData[])action.ActionParameters
                        .First(ap => ap.Name.Equals("AclChangeOwner")).Value!;
                    generatedHints.Add(new AnalyzerHintData
                    {
                        SourceAnalyzer = Id,
                        Explanations = new[]
                        {
                            116.ToLanguageString(),
                            118.ToLanguageString(accountReferences[0], accountReferences[1])
                        },
                        HintId = 500,
                        HintParameters = new Dictionary<string, object?>()
                        {
                            {"ShareIsInherited", 116.ToLanguageString()},
                            {"AccountReferences", accountReferences[0]},
                            {"NewAccountReference", accountReferences[1]}
                        }
                    });
                }
                else if (action.Explanations?.FirstOrDefault()?.Id == 114)
                {
                    // Only the first entry is read, which matches the one-ACE-per-action layout
                    // built during analysis.
                    var aclEntries = (AccessControlListEntryData[])action.ActionParameters
                        .First(ap => ap.Name.Equals("AclRemoveAces")).Value!;
                    // This hint is fixed to technology 2 and records the resource's entry point
                    // and URI, which the owner hint above does not.
                    generatedHints.Add(new AnalyzerHintData
                    {
                        SourceAnalyzer = Id,
                        TechnologyId = 2,
                        SystemEntryPointId = resource.SystemEntryPointId,
                        ObjectUri = resource.Uri,
                        Explanations = new[]
                        {
                            116.ToLanguageString(),
                            115.ToLanguageString(aclEntries[0].AccountReference.Id)
                        },
                        HintId = 500,
                        HintParameters = new Dictionary<string, object?>()
                        {
                            {"ShareIsInherited", 116.ToLanguageString()},
                            {"AccountReferences", aclEntries[0].AccountReference.Id}
                        }
                    });
                }
            }

            // A null hint array counts as empty. The removal below drops every action whose source
            // is this analyzer, whichever explanation it had.
            analyzerResult.Hints = (analyzerResult.Hints ?? Array.Empty<AnalyzerHintData>()).AddRange(generatedHints
                .ToArray());
            analyzerResult.Actions = analyzerResult.Actions.Where(action => !action.SourceAnalyzer.Equals(Id))
                .ToArray();
        }

        protected override bool IsResultApplicableToResource(
            AnalyzerResultData analyzerResult, UnresolvedAccountReferenceAnalyzerConfigurationData analyzerConfiguration,
            ResourceData resource)
        {
            return true;
        }

        /// <summary>
        /// Returns true at the first action with id 52 that has an AclChangeOwner parameter, from
        /// any analyzer. Null action arrays and null parameters are tolerated and skipped.
        /// </summary>
        private bool ownerChangeActionExists(IEnumerable<AnalyzerResultData> existingAnalyzerResults)
        {
            foreach (var existingAnalyzerResult in existingAnalyzerResults)
            {
                foreach (var action in existingAnalyzerResult.Actions ?? Array.Empty<ModifyActionData>())
                {
                    if (action.ActionId == 52)
                    {
                        foreach (var actionParameter in action.ActionParameters)
                        {
                            if (actionParameter?.Name.Equals("AclChangeOwner") == true)
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// The cached value and its timestamp are passed by ref, so one method serves both license
        /// flags. The license is reread only when more than 300 seconds have passed since the last
        /// read. Example: read at t=0, calls at t=200 and t=300 return the cached value, and a call
        /// at t=301 rereads it and resets the time.
        /// </summary>
        private bool getCachedLicenseValue(string valuePath, bool defaultValue, ref DateTime time, ref bool cacheValue)
        {
            DateTime now = currentTime.GetCurrentUtcTime();
            if ((now - time).TotalSeconds > 300)
            {
                cacheValue = licenseStorage.GetBoolValue(valuePath, defaultValue);
                time = now;
            }

            return cacheValue;
        }
    }
}
