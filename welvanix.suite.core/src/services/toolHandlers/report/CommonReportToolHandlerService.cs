/*
 * Handles every tool id matching "welvanix.report" followed by one or more dot segments of
 * letters, digits or underscores, such as "welvanix.report.usage". It reports HandledToolType 2
 * and throws NotSupportedException for command-line configuration.
 */
namespace welvanix.suite.core.services.toolHandlers.report
{
    using System;

    using welvanix.core.framework.attributes;
    using welvanix.core.framework.constants.services;
    using welvanix.suite.core.data;
    using welvanix.suite.core.interfaces;

    public sealed class CommonReportToolHandlerService : ToolHandlerServiceBase, ICommonToolHandler
    {
        public override String ToolId => "^welvanix\\.report(\\.[0-9a-zA-Z_]+)+$";

        public Int32 HandledToolType => 2;
        
        public override Object GetToolConfigurationFromCommandLineParameters(ToolDefinitionData toolDefinition) => throw new NotSupportedException();
    }
}
