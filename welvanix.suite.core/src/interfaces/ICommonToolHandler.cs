using welvanix.core.framework.interfaces.services;

namespace welvanix.suite.core.interfaces
{
    /// <summary>
    /// This interface defines methods and properties to handle a common tool type.
    /// </summary>
    public interface ICommonToolHandler : IToolHandler
    {
        /// <summary>
        /// Gets the handled <see cref="welvanix.suite.core.constants.ToolType" />.
        /// </summary>
        int HandledToolType { get; }
    }
}
