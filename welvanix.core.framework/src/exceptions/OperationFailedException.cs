using System;
using welvanix.core.framework.data.localization;
using Newtonsoft.Json;

namespace welvanix.core.framework.exceptions
{
    /// <summary>
    ///     An exception that indicate that an operation has failed.
    /// </summary>
    public sealed class OperationFailedException : Exception
    {
        /// <summary>
        ///     Gets or sets the reason of the exception.
        /// </summary>
        public LanguageStringData Reason { get; set; }

        /// <inheritdoc/>
        public override string Message => "@@" + JsonConvert.SerializeObject(Reason);

        /// <summary>
        /// Initializes a new instance of the <see cref="OperationFailedException"/> class.
        /// </summary>
        public OperationFailedException()
        {
            
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OperationFailedException"/> class.
        /// </summary>
        /// <param name="reason">
        ///     The reason for the exception.
        /// </param>
        public OperationFailedException(LanguageStringData reason)
        {
            // Message becomes "@@" followed by the JSON of Reason. With the parameterless
            // constructor and no Reason set, it is "@@null".
            Reason = reason;
        }
    }
}
