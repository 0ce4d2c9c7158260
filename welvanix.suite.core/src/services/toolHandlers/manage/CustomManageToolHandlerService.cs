/*
 * Handles every tool id matching the pattern: "welvanix.manage.custom" followed by one or more dot
 * segments of letters, digits or underscores, e.g. "welvanix.manage.custom.archive_1";
 * command-line configuration throws NotSupportedException.
 */
namespace welvanix.suite.core.services.toolHandlers.manage
{
    using System;

    using welvanix.core.framework.attributes;
    using welvanix.core.framework.constants.services;
    using welvanix.suite.core.data;
    using welvanix.suite.core.interfaces;

    public sealed class CustomManageToolHandlerService : ToolHandlerServiceBase, ICustomToolHandler
    {
        public override String ToolId => "^welvanix\\.manage\\.custom(\\.[0-9a-zA-Z_]+)+$";

        public override Object GetToolConfigurationFromCommandLineParameters(ToolDefinitionData toolDefinition) => throw new NotSupportedException();
    }
}
