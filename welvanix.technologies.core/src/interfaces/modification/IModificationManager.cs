/*
 * Drives a modification: prepare it, schedule it with user, comment and start time, compute its
 * pipeline task configurations, and cancel its execution. ScheduleModification returns a Guid, and
 * its name and description arguments default to null.
 */
namespace welvanix.technologies.core.interfaces.modification
{
    using System;
    using System.Collections.Generic;
    using welvanix.core.framework.data.localization;
    using welvanix.core.framework.data.tasks;
    using welvanix.core.framework.interfaces.services;

    public interface IModificationManager : IFeature
    {
        /// <summary>
        /// Returns a Guid-keyed map whose values are arrays of Guids.
        /// </summary>
        public Dictionary<Guid, Guid[]> GetRequiredModifyActionIds(int modificationId);

        public bool PrepareModification(int modificationId);

        public Guid ScheduleModification(int modificationId, int userId, string userComment, DateTime startTime, LanguageStringData modificationName = null, LanguageStringData modificationDescription = null);

        public TaskPipelineTaskItemConfigurationData[] CalculateModificationPipelineTasks(int modificationId, short taskPriority, Guid executionContextId, bool saveModificationDetails);

        public bool CancelModificationExecution(int modificationId);
    }
}
