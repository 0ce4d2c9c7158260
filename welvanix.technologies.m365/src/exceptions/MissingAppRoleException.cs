/*
 * Signals that a Graph call needs an app role the application lacks, listing the roles it does
 * have.
 */
using welvanix.technologies.m365.extensions;

namespace welvanix.technologies.m365.exceptions;

public sealed class MissingAppRoleException : System.Exception
{
    /// <summary>
    /// The assigned roles are appended as indented JSON after a CRLF line break.
    /// </summary>
    public MissingAppRoleException(string callerMethod, string missingAppRole, 
                                   string[] assignedAppRoles, System.Exception innerException) :
        base($"Unable to call {callerMethod}... app role '{missingAppRole}' is missing.\r\n" +
             "Assigned roles:\r\n" + 
             assignedAppRoles.ToJsonString(), innerException) { }
}
