/*
 * Holds the per-run state of the account calculation analyzer: pipeline and scan identifiers, the
 * read time, the shared expression environment, the buffer of accounts awaiting storage, and
 * per-technology caches keyed by technology id. The cache dictionaries are get-only and created
 * with the object, so they are never null.
 */
using System;
using System.Collections.Generic;
using welvanix.core.framework.interfaces.expressions;
using welvanix.technologies.core.data;

namespace welvanix.technologies.core.analyzers.resource
{
    public sealed class AccountCalculationAnalysisContextData
    {
        #region Public properties
        public Guid PipelineId { get; set; }
        public string PipelineTaskId { get; set; }
        public int ScanId { get; set; }
        public DateTime ReadTime { get; set; }
        public int[] UniqueAccountReferenceTypes { get; set; }
        public IExpressionEvaluationEnvironment Environment { get; set; }
        /// <summary>
        /// Flush threshold for the Accounts buffer, clamped by the service to the range 100 to
        /// 5000.
        /// </summary>
        public int AccountBlockSize { get; set; }
        public int AccountCount { get; set; }
        public List<AccountData> Accounts { get; set; }
        public Dictionary<int, string> AccountNameExpressions { get; } = new Dictionary<int, string>();
        public Dictionary<int, string> GroupAccountFlagsExpressions { get; } = new Dictionary<int, string>();
        public Dictionary<int, string> UserAccountFlagsExpressions { get; } = new Dictionary<int, string>();
        public Dictionary<int, string> GroupIsActiveExpressions { get; } = new Dictionary<int, string>();
        public Dictionary<int, string> UserIsActiveExpressions { get; } = new Dictionary<int, string>();
        public Dictionary<int, string[]> AccountReferencePropertyNames { get; } = new Dictionary<int, string[]>();
        #endregion
    }
}
