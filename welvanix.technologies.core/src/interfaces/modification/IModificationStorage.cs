/*
 * Persists modifications with their modify actions, action sequences and execution plans. A
 * modification is created for a user, a mode, a task pipeline Guid, and scan and analysis ids. The
 * returned int id keys every later call. Separate calls record preparation, scheduling, execution
 * and finishing, where execution takes a long user comment id and finishing takes an int result.
 * Actions are added and removed either by explicit ids or through an analysis query.
 */
namespace welvanix.technologies.core.interfaces.modification
{
    using System;
    using System.Collections.Generic;
    using welvanix.core.framework.data.query;
    using welvanix.core.framework.interfaces.services;
    using welvanix.technologies.core.data.modification;

    public interface IModificationStorage : IFeature
    {
        public ModificationInformationData GetModificationInformation(int modificationId);

        public ModificationInformationData[] GetAllModificationInformation();

        public int CreateModification(int userId, int mode, Guid taskPipelineId, int[] scanIds, int[] analysisIds, DateTime creationTime);

        public void PrepareModification(int modificationId);

        public void ScheduleModification(int modificationId, int userId, string userComment, DateTime startTime, Guid executionContextId);

        public bool ExecuteModification(int modificationId, long userCommentId);

        public bool FinishModification(int modificationId, int modificationResult);

        public void DeleteModification(int modificationId);

        // Modify action
        public Dictionary<Guid, bool> AreModifyActionsAdded(int modificationId, Guid[] modifyActionIds);

        public void AddModifyActions(int modificationId, ModifyActionData[] modifyActions);

        public void AddQueryModifyActions(int modificationId, int[] analysisIds, StorageQueryData analysisQuery);

        public int GetModifyActionCount(int modificationId, bool withComputedActions);

        /// <summary>
        /// startIndex and count select a slice for paging together with GetModifyActionCount;
        /// summarized actions are included unless the last argument is set to false.
        /// </summary>
        public ModifyActionData[] GetModifyActionsPage(int modificationId, int startIndex, int count, bool includeSummarizedModifyActions = true);

        public ModifyActionData[] GetModifyActionsList(int modificationId, Guid[] modifyActionIds);

        public void DeleteModifyActions(int modificationId, Guid[] modifyActionIds);

        /// <summary>
        /// Deletion by query takes a QueryData, while AddQueryModifyActions takes a
        /// StorageQueryData.
        /// </summary>
        public void DeleteQueryModifyActions(int modificationId, int[] analysisIds, QueryData analysisQuery);

        // Modify action sequence
        public void AddModifyActionSequence(int modificationId, ModifyActionSequenceData modifyActionSequence);

        public void DeleteModifyActionSequence(int modificationId, Guid modifyActionSequenceId);

        public int GetModifyActionSequenceCount(int modificationId);

        public ModifyActionSequenceData GetModifyActionSequence(int modificationId, Guid modifyActionSequenceId);

        public ModifyActionSequenceData[] GetModifyActionSequences(int modificationId);

        // Execution plan
        public void ClearExecutionPlan(int modificationId);

        /// <summary>
        /// ClearExecutionPlan removes the stored plan, and GetExecutionPlan reads back what
        /// SetExecutionPlan stored for the same modification id.
        /// </summary>
        public void SetExecutionPlan(int modificationId, ModificationExecutionPlanData executionPlan);

        public ModificationExecutionPlanData GetExecutionPlan(int modificationId);
    }
}
