namespace welvanix.suite.core.interfaces
{
    /// <summary>
    /// A tool handler whose <see cref="IToolHandler.ToolId" /> is a regular expression matched against the ids of custom tool definitions.
    /// </summary>
    public interface ICustomToolHandler : IToolHandler
    {
    }
}
