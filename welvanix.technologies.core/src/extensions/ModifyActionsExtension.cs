/*
 * Merges two action collections into one new array, keeping the first action seen for each
 * ModifyActionId and the original order, actions first.
 */
namespace welvanix.technologies.core.extensions
{
    using System.Collections.Generic;
    using System;

    using welvanix.core.framework.extensions;

    using welvanix.technologies.core.data.modification;

    /// <summary>
    /// Provides methods to work with modify action extension.
    /// </summary>
    public static class ModifyActionsExtension
    {
        /// <summary>
        /// Combine actions with other actions without duplication.
        /// </summary>
        public static ModifyActionData[] AddActions(this ModifyActionData[] actions, IEnumerable<ModifyActionData> otherActions)
        {
            // Add returns false for an id already seen, so duplicates inside actions are also
            // dropped. For example, [A1, B] merged with [A2, C], where A1 and A2 share an id,
            // gives [A1, B, C].
            var knownIdHashSet = new HashSet<Guid>();
            var newActions = new List<ModifyActionData>();
            foreach (var action in actions)
            {
                if (knownIdHashSet.Add(action.ModifyActionId))
                {
                    newActions.Add(action);
                }
            }
            foreach (var action in otherActions)
            {
                if (knownIdHashSet.Add(action.ModifyActionId))
                {
                    newActions.Add(action);
                }
            }

            return newActions.ToArray();
        }
    }
}
