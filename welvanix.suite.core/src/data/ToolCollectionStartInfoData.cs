using System;
using welvanix.core.framework.data.localization;

namespace welvanix.suite.core.data
{
    /// <summary>
    /// Information about started tools.
    /// </summary>
    public sealed class ToolCollectionStartInfoData
    {
        /// <summary>
        /// Gets or sets the start identifier.
        /// </summary>
        /// <value>The start identifier.</value>
        public Guid Id { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is manually started.
        /// </summary>
        /// <value><c>true</c> if this instance is manually started; otherwise, <c>false</c>.</value>
        public bool IsManuallyStarted { get; set; }

        /// <summary>
        /// Gets or sets the name of the user.
        /// </summary>
        /// <value>The name of the user.</value>
        public string UserName { get; set; }

        /// <summary>
        /// Gets or sets the start time.
        /// </summary>
        /// <value>The start time.</value>
        public DateTime StartTime { get; set; }

        /// <summary>
        /// Gets or sets the tool ids.
        /// </summary>
        /// <value>The tool ids.</value>
        public string[] ToolIds { get; set; }

        /// <summary>
        /// Gets or sets the finished notify message.
        /// </summary>
        /// <value>The finished notify message.</value>
        public string FinishedNotifyMessage { get; set; }
    }
}
