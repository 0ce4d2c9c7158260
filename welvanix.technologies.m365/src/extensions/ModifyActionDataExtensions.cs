/*
 * Creates a copy of a modify action that can be parameterized and executed independently of its
 * original.
 */
using System;
using System.Linq;
using welvanix.technologies.core.data.modification;

namespace welvanix.technologies.m365.extensions;


//change some of the data to make a copy of the modify action which
//can be parameterized/executed independently from the original
public static class ModifyActionDataExtensions
    {
        public static ModifyActionData Copy(this ModifyActionData modifyActionData)
        {
            // A fresh ModifyActionId separates the copy from its source. SourceModifyActionIds and
            // Explanations start empty, while the target, claim, parameters and required actions
            // are assigned from the original.
            return new ModifyActionData
                   {
                       AnalysisId            = modifyActionData.AnalysisId,
                       ChangedObjectUri      = modifyActionData.ChangedObjectUri,
                       ClaimId               = modifyActionData.ClaimId,
                       TechnologyId          = modifyActionData.TechnologyId,
                       ActionId              = modifyActionData.ActionId,
                       ModifyActionId        = Guid.NewGuid(),
                       SystemEntryPointId    = modifyActionData.SystemEntryPointId,
                       SourceAnalyzer        = modifyActionData.SourceAnalyzer,
                       ActionParameters      = modifyActionData.ActionParameters,
                       RequiredModifyActions = modifyActionData.RequiredModifyActions,
                       SourceModifyActionIds = Array.Empty<Guid>(),
                       Explanations          = Array.Empty<welvanix.core.framework.data.localization.LanguageStringData>()
                   };
        }
    }
