/*
 * Base class for access-control-list analyzers. Each public method converts the untyped
 * configuration to TAnalyzerConfigurationData and forwards the call to a protected overload that
 * subclasses implement or override. HandleReadOnlyObject moves this analyzer's own actions on a
 * result into hints, so they are kept as explanations instead of modifications.
 * GetExistingActionId searches earlier analyzer results for a modify action with a given
 * technology and action id, comparing access control entries by their JSON form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.io;
using welvanix.core.framework.extensions;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.modification;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.interfaces;
using welvanix.technologies.core.interfaces.analysis;
using welvanix.technologies.core.interfaces.scan;
using Newtonsoft.Json;
using welvanix.technologies.core.services.localization;

namespace welvanix.technologies.core.analyzers.acl
{
    public abstract class AccessControlListAnalyzerService<TAnalyzerConfigurationData> : AnalyzerService, IAccessControlListAnalyzer
    {
        #region Private fields
        /// <summary>
        /// Injected at the Startup run level and protected so that subclasses can read access right
        /// categories.
        /// </summary>
        [InjectedService(RunLevel.Startup)]
        protected IAccessRightCategoryStorage accessRightCategoryStorage;
        #endregion

        #region Properties
        public abstract int AnalyzerOrder { get; }

        /// <summary>
        /// Exposed through IAccessControlListAnalyzer; nothing in this class reads it.
        /// </summary>
        public abstract bool RequireParentAcl { get; }
        #endregion

        #region Protected methods
        protected abstract AnalyzerResultData[] AnalyzeAccessControlList(DateTime scanStartTime, TAnalyzerConfigurationData analyzerConfiguration, int parentId, AccessControlListData parentAcl, AccessControlListData acl, List<AnalyzerResultData> existingAnalyzerResults);

        /// <summary>
        /// Hints may be null and is treated as empty, but Actions is read without a null check.
        /// </summary>
        protected virtual void HandleReadOnlyObject(AnalyzerResultData analyzerResult, TAnalyzerConfigurationData analyzerConfiguration, ResourceData resource)
        {
            // Each action whose SourceAnalyzer equals AnalyzerId becomes a hint that carries the
            // inherited-share explanation followed by that action's own explanations, and these
            // hints are appended after any existing ones. For example, with three actions of which
            // two come from this analyzer, two hints are added and one action remains.
            analyzerResult.Hints = (analyzerResult.Hints ?? Array.Empty<AnalyzerHintData>()).AddRange(
                analyzerResult.Actions.Where(action => action.SourceAnalyzer.Equals(AnalyzerId)).Select(action => new AnalyzerHintData
                {
                    SourceAnalyzer = AnalyzerId,
                    Explanations = new[] { TechnologyLanguageStringResourceService.TechnologyAllAnalyzerHintInheritedShareExplanation.ToLanguageString() }.AddRange(action.Explanations),
                    HintId = 500,
                    HintParameters = new Dictionary<string, object>
                    {
                        ["ShareIsInherited"] = TechnologyLanguageStringResourceService.TechnologyAllAnalyzerHintInheritedShareExplanation.ToLanguageString()
                    }
                }).ToArray());
            // This must run after the hints are built, because the hint step reads the same
            // actions that this step drops.
            analyzerResult.Actions = analyzerResult.Actions.Where(action => !action.SourceAnalyzer.Equals(AnalyzerId)).ToArray();
        }

        protected abstract bool IsResultApplicableToResource(AnalyzerResultData analyzerResult, TAnalyzerConfigurationData analyzerConfiguration, ResourceData resource);

        protected Guid? GetExistingActionId(int actionId, int actionTechnologyId, string actionParameterName, object actionParameterValue, List<AnalyzerResultData> existingAnalyzerResults)
        {
            if (actionParameterName == null)
            {
                // Both the parameter name and its value are required because the value is
                // serialized and compared below.
                throw new ArgumentNullException(nameof(actionParameterName));
            }
            if (actionParameterValue == null)
            {
                throw new ArgumentNullException(nameof(actionParameterValue));
            }

            // With no earlier results there is nothing to match, so null is returned at once.
            if (existingAnalyzerResults.Count == 0)
            {
                return null;
            }

            foreach (AnalyzerResultData ar in existingAnalyzerResults)
            {
                foreach (ModifyActionData action in ar.Actions)
                {
                    // Only actions with both the same technology id and the same action id are
                    // examined.
                    if (action.TechnologyId == actionTechnologyId && action.ActionId == actionId)
                    {
                        bool parameterMatches = false;
                        foreach (ModifyActionParameterData parameter in action.ActionParameters)
                        {
                            // string.Equals compares ordinally and case-sensitively here.
                            if (actionParameterName.Equals(parameter.Name))
                            {
                                // Only the two ACE list parameter names are compared; any other
                                // name leaves parameterMatches false.
                                switch (actionParameterName)
                                {
                                    case "AclRemoveAces":
                                        {
                                            // The value and each stored entry are serialized with
                                            // JsonConvert and compared as strings, ignoring case,
                                            // so two entries with equal JSON count as the same.
                                            // parameter.Value must be an
                                            // AccessControlListEntryData array, or the cast
                                            // throws.
                                            string actionParameterSerialized = JsonConvert.SerializeObject(actionParameterValue);
                                            parameterMatches = ((AccessControlListEntryData[])parameter.Value).Select(ace => JsonConvert.SerializeObject(ace)).ToArray().Contains(actionParameterSerialized, StringComparer.OrdinalIgnoreCase);
                                            break;
                                        }
                                    case "AclAddAces":
                                        {
                                            string actionParameterSerialized = JsonConvert.SerializeObject(actionParameterValue);
                                            parameterMatches = ((AccessControlListEntryData[])parameter.Value).Select(ace => JsonConvert.SerializeObject(ace)).ToArray().Contains(actionParameterSerialized, StringComparer.OrdinalIgnoreCase);
                                            break;
                                        }
                                }
                                // The first matching parameter ends the scan of this action's
                                // parameters.
                                if (parameterMatches)
                                {
                                    break;
                                }
                            }
                        }
                        if (!parameterMatches)
                        {
                            return action.ModifyActionId;
                        }
                    }
                }
            }
            // Reached when no action with the requested technology and action id passes the check
            // above.
            return null;
        }
        #endregion

        #region Public methods

        public AnalyzerResultData[] AnalyzeAccessControlLists(DateTime scanStartTime, object analyzerConfiguration, int parentId, AccessControlListData parentAcl, AccessControlListData acl, List<AnalyzerResultData> existingAnalyzerResults)
        {
            return AnalyzeAccessControlList(scanStartTime, ConvertAnalyzerConfiguration<TAnalyzerConfigurationData>(analyzerConfiguration), parentId, parentAcl, acl, existingAnalyzerResults);
        }

        public void HandleReadOnlyObject(object analyzerConfiguration, AnalyzerResultData analyzerResult, ResourceData resource)
        {
            // The public signature takes the configuration first and the protected one takes the
            // result first, so the arguments are reordered here.
            HandleReadOnlyObject(analyzerResult, ConvertAnalyzerConfiguration<TAnalyzerConfigurationData>(analyzerConfiguration), resource);
        }

        public bool IsResultApplicableToResource(object analyzerConfiguration, AnalyzerResultData analyzerResult, ResourceData resource)
        {
            return IsResultApplicableToResource(analyzerResult, ConvertAnalyzerConfiguration<TAnalyzerConfigurationData>(analyzerConfiguration), resource);
        }
        #endregion
    }
}
