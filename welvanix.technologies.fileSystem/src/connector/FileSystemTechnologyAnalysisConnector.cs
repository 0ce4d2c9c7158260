/*
 * Lists the accounts that an analyzer hint or a modify action refers to. Hints yield none. A
 * modify action yields accounts only when its ActionId equals ModifyRightsActionId, and they are
 * taken from its owner-change and ACE-removal parameters in parameter order.
 */
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.security;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.modification;
using welvanix.technologies.core.interfaces.connector;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace welvanix.technologies.fileSystem.connector
{
    public sealed class FileSystemTechnologyAnalysisConnector : ITechnologyAnalysisConnector
    {
        private const int ModifyRightsActionId = 52;

        private const string AclChangeOwnerParameterName = "AclChangeOwner";

        private const string AclRemoveAcesParameterName = "AclRemoveAces";

        public AccountReferenceData[] GetAnalyzerHintRelationAccountReferences(AnalyzerHintData hint)
        {
            return new AccountReferenceData[0];
        }

        public AccountReferenceData[] GetModifyActionRelationAccountReferences(ModifyActionData modifyAction)
        {
            List<AccountReferenceData> accountReferences = new List<AccountReferenceData>();

            if(modifyAction.ActionId == ModifyRightsActionId)
            {
                foreach (ModifyActionParameterData activeModifyActionParameter in modifyAction.ActionParameters)
                {
                    switch (activeModifyActionParameter.Name)
                    {
                        case AclChangeOwnerParameterName:
                            // Value is cast to IList, so a non-list value throws
                            // InvalidCastException and a null value makes OfType throw. Elements
                            // of other types are skipped, and duplicates across parameters are
                            // kept.
                            accountReferences.AddRange(((IList)activeModifyActionParameter.Value).OfType<AccountReferenceData>());
                            break;

                        case AclRemoveAcesParameterName:
                            // For removed ACEs, the account of each listed ACE is taken.
                            accountReferences.AddRange(((IList)activeModifyActionParameter.Value).OfType<AccessControlListEntryData>().Select(ace => ace.AccountReference));
                            break;
                    }
                }
            }

            return accountReferences.ToArray();
        }
    }
}
