using System;

namespace welvanix.core.framework.exceptions
{
    /// <summary>
    ///     Provides an exception that is thrown if an error occurs in the task engine.
    /// </summary>
    public sealed class TaskEngineException : Exception
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="TaskEngineException"/> class.
        /// </summary>
        /// <param name="message">
        ///     The message of the exception.
        /// </param>
        public TaskEngineException(string message) : base(message)
        {
            
        }
    }
}
