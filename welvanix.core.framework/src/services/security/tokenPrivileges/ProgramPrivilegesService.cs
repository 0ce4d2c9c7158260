/*
 * In the Load run level on Windows, tries to enable each administrative privilege on the current
 * process token through the injected token-privilege service. It logs each one that can't be
 * enabled. On Unix it does nothing.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.security;
using System.Security.Principal;

namespace welvanix.core.framework.services.security.tokenPrivileges
{
    /// <summary>
    /// Enables the administrative privileges the program's account holds on the process token.
    /// </summary>
    public sealed class ProgramPrivilegesService : Service
    {
        [InjectedService(RunLevel.Load)] private ITokenPrivileges tokenPrivileges;
        [InjectedService(RunLevel.Load)] private IEnvironment environment;

        protected override void Load()
        {
            base.Load();
            if (environment.IsUnixPlatform)
                return;
            // AdjustPrivileges access is needed to change privileges and Query to read them.
            // Disposing the identity after the loop closes the token handle.
            using (var identity = WindowsIdentity.GetCurrent(TokenAccessLevels.AdjustPrivileges | TokenAccessLevels.Query))
            {
                foreach (var privilegeName in TokenPrivilegesService.AdministrativePrivilegeNames)
                {
                    if (!tokenPrivileges.EnableTokenPrivilege(identity.Token, privilegeName))
                        LogInfo("Privilege " + privilegeName + " not held by " + identity.Name);
                }
            }
        }
    }
}
