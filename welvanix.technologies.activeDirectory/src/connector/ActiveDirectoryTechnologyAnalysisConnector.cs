/*
 * Collects the account references named by a modify action; analyzer hints yield none. Only action
 * 52 is inspected. Its owner, removed-ACE and group membership parameters are walked in order, and
 * their references are appended to one list. For group parameters each inner array is one set of
 * references, and the local helper picks which of them to keep by type.
 */
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.security;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.modification;
using welvanix.technologies.core.extensions;
using welvanix.technologies.core.interfaces.connector;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace welvanix.technologies.activeDirectory.connector
{
    public sealed class ActiveDirectoryTechnologyAnalysisConnector : ITechnologyAnalysisConnector
    {
        public AccountReferenceData[] GetAnalyzerHintRelationAccountReferences(AnalyzerHintData hint)
        {
            return Array.Empty<AccountReferenceData>();
        }

        public AccountReferenceData[] GetModifyActionRelationAccountReferences(ModifyActionData modifyAction)
        {
            List<AccountReferenceData> result = new List<AccountReferenceData>();

            // Any other ActionId returns an empty array, and parameters of action 52 with other
            // names are skipped.
            if (modifyAction.ActionId == 52)
            {
                foreach (ModifyActionParameterData modifyActionParameter in modifyAction.ActionParameters)
                {
                    switch (modifyActionParameter.Name)
                    {
                        case "AclChangeOwner":
                            // OfType keeps only AccountReferenceData elements, dropping nulls and
                            // other types; a Value that is not an IList throws
                            // InvalidCastException.
                            result.AddRange(((IList)modifyActionParameter.Value).OfType<AccountReferenceData>());
                            break;

                        case "AclRemoveAces":
                            // Only the account of each removed ACE is collected, not its rights.
                            result.AddRange(((IList)modifyActionParameter.Value).OfType<AccessControlListEntryData>().Select(ace => ace.AccountReference));
                            break;

                        case "GroupAddMemberAccountReferences":
                            AccountReferenceData[][] accountReferencesList;

                            // The group's references form one array, wrapped as a single-element
                            // jagged array so the helper handles it like one member set.
                            if (modifyAction.ActionParameters.TryGetValue("GroupAccountReferences", out AccountReferenceData[] groupAccountReferences))
                                accountReferencesList = new AccountReferenceData[][] { groupAccountReferences };
                            else
                                accountReferencesList = Array.Empty<AccountReferenceData[]>();

                            AddResultAccountReference(accountReferencesList);

                            // After the group, removed members and then added members are
                            // processed. A missing parameter passes an empty array, which adds
                            // nothing.
                            if (modifyAction.ActionParameters.TryGetValue("GroupRemoveMemberAccountReferences", out AccountReferenceData[][] removeMemberAccountReferences))
                                AddResultAccountReference(removeMemberAccountReferences);
                            else
                                AddResultAccountReference(Array.Empty<AccountReferenceData[]>());

                            if (modifyAction.ActionParameters.TryGetValue("GroupAddMemberAccountReferences", out AccountReferenceData[][] addMemberAccountReferences))
                                AddResultAccountReference(addMemberAccountReferences);
                            else
                                AddResultAccountReference(Array.Empty<AccountReferenceData[]>());
                            break;
                    }
                }
            }

            // Captures result. For each inner array it adds the first type 2 and the first type 1
            // reference when present, and only if neither exists falls back to one other type.
            // Example: types {1, 2, 0} add the type 2 entry and then the type 1 entry; types {0,
            // 3} add only the type 3 entry; an empty array adds nothing.
            void AddResultAccountReference(AccountReferenceData[][] accountReferencesList)
            {
                foreach (AccountReferenceData[] accountReferences in accountReferencesList)
                {
                    bool flag = false;
                    AccountReferenceData accountReference = accountReferences.FirstOrDefault(ar => ar.Type == 2);
                    if (accountReference != null)
                    {
                        flag = true;
                        result.Add(accountReference);
                    }

                    accountReference = accountReferences.FirstOrDefault(ar => ar.Type == 1);
                    if (accountReference != null)
                    {
                        flag = true;
                        result.Add(accountReference);
                    }

                    // Get other source if the first one doesn't exists
                    if (!flag)
                    {
                        // The ?? chain sets the fallback priority 3, 0, 4, 6; references of any
                        // other type are not chosen here.
                        accountReference = accountReferences.FirstOrDefault(ar => ar.Type == 3) ?? accountReferences.FirstOrDefault(ar => ar.Type == 0) ?? accountReferences.FirstOrDefault(ar => ar.Type == 4) ?? accountReferences.FirstOrDefault(ar => ar.Type == 6);
                        if (accountReference != null)
                            result.Add(accountReference);
                    }
                }
            }

            // Duplicates are kept, e.g. an account named both in AclChangeOwner and in a removed
            // ACE appears twice.
            return result.ToArray();
        }
    }
}
