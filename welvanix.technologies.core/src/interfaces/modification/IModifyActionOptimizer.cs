/*
 * Summarizes the modify actions of one URI and checks whether two actions are independent; the set
 * of removed action ids is passed by ref and can be reassigned.
 */
namespace welvanix.technologies.core.interfaces.modification
{
    using System;
    using System.Collections.Generic;
    using welvanix.technologies.core.data.modification;

    public interface IModifyActionOptimizer
    {
        public ModifyActionData[] SummarizeUriModifyActions(IEnumerable<ModifyActionData> uriModifyActions, ref HashSet<Guid> removedModifyActionIds);

        public bool AreIndependentModifyActions(ModifyActionData modifyAction1, ModifyActionData modifyAction2);
    }
}
