/*
 * Declares two plain data holders for the file server commands. One pairs a modification id with
 * an execution id and that execution's pipeline status. The other groups three optional ACL
 * switches that are off unless passed.
 */
using System;
using System.Management.Automation;
using welvanix.core.framework.data;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.services.communication;
using welvanix.suite.powerShell.commands.baseCommands;
using welvanix.suite.webApi.data;

namespace welvanix.suite.powerShell.commands.fileServerCommands
{
    public sealed class ModificationData
    {
        public int ModificationId { get; set; }
        public Guid ModifyExecutionId { get; set; }
        public TaskPipelineExecutionStatusData StatusData { get; set; }
    }

    /// <summary>
    /// The Parameter attributes let each switch be bound as an optional cmdlet parameter, and
    /// nothing here stops them being combined.
    /// </summary>
    public sealed class SetInheritanceOption
    {
        [Parameter(Mandatory = false)]
        public SwitchParameter AclSetProtectionOnly { get; set; } = false;

        [Parameter(Mandatory = false)]
        public SwitchParameter AclSetInheritanceFromParent { get; set; } = false;

        [Parameter(Mandatory = false)]
        public SwitchParameter AclPushToChildren { get; set; } = false;
    }

}
