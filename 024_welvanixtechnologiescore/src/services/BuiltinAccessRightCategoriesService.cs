using welvanix.core.framework.extensions;
using welvanix.core.framework.services;
using welvanix.technologies.core.data;
using welvanix.technologies.core.interfaces;


namespace welvanix.technologies.core.services
{
    /// <summary>
    /// Service that hands out the fixed list of built-in access-right categories covering shared
    /// file permissions, file-system-only rights, directory-service rights, server logon rights and
    /// privileges, and cloud identity actions. Each instance builds its own copy of the list when
    /// it is created, so two instances hold separate arrays with equal contents. The class is
    /// sealed, so the list cannot be changed by deriving from it.
    /// </summary>
    public sealed class BuiltinAccessRightCategoriesService : Service, IBuiltinAccessRightCategories
    {
        /// <summary>
        /// Returns the same array instance held in the field on every call; no copy is made. A
        /// caller that replaces a slot or changes an entry changes what every later caller of this
        /// instance sees, so callers that need to edit the list should copy it first. The result is
        /// never null and never empty for this instance, since the field is always assigned at
        /// construction. Its length is fixed at 79. Order in the array follows the source order
        /// below, not DisplayOrder or AnalysisOrder, so callers that need a sorted view must sort
        /// it themselves.
        /// </summary>
        public AccessRightCategoryData[] GetBuiltinCategories() =>
            builtinCategories;

        readonly AccessRightCategoryData[] builtinCategories =
            
            [

                // Common categories

                new AccessRightCategoryData
                {
                    // Entries in this block are shared across technologies because they leave
                    // TechnologyIds unset. Names in all blocks use a prefix before the first dot:
                    // "common", "fileSystem", "activeDirectory", "windowsServer" or "entraId". The
                    // prefix matches the technology each entry names, and common for the shared
                    // ones. Keep that pairing when adding entries so the prefix and TechnologyIds
                    // agree. This first entry carries the lowest AnalysisOrder and DisplayOrder
                    // among the shared entries and is in group 1 with common.modify and
                    // common.readAndExecute. Its code is two characters long, like every shared
                    // code.
                    Name = "common.fullControl",
                    IsBuiltin = true,
                    IsSpecial = false,
                    AnalysisOrder = 1,
                    DisplayOrder = 1,
                    GroupIndex = 1,
                    Code = "FC".ToLanguageString(),
                    DisplayName = LABEL.ACR_CATEGORY_FULL_CONTROL.ToLanguageString(),
                    Color = 0x00FE5722
                },

                new AccessRightCategoryData
                {
                    Name = "common.modify",
                    IsBuiltin = true,
                    IsSpecial = false,
                    AnalysisOrder = 2,
                    DisplayOrder = 2,
                    GroupIndex = 1,
                    Code = "MD".ToLanguageString(),
                    DisplayName = LABEL.ACR_CATEGORY_MODIFY.ToLanguageString(),
                    Color = 0x00FF9800
                },

                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "common.readAndExecute",
                    IsSpecial = false,
                    AnalysisOrder = 3,
                    DisplayOrder = 3,
                    GroupIndex = 1,
                    Code = "RX".ToLanguageString(),
                    DisplayName = LABEL.ACR_CATEGORY_READ_EXECUTE.ToLanguageString(),
                    Color = 0x00FFC107
                },

                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "common.readOnly",
                    IsSpecial = false,
                    AnalysisOrder = 4,
                    DisplayOrder = 4,
                    GroupIndex = 2,
                    Code = "R ".ToLanguageString(),
                    DisplayName = LABEL.ACR_CATEGORY_READ_ONLY.ToLanguageString(),
                    Color = 0x00009688
                },

                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "common.writeOnly",
                    IsSpecial = false,
                    AnalysisOrder = 5,
                    DisplayOrder = 5,
                    GroupIndex = 2,
                    Code = "W ".ToLanguageString(),
                    DisplayName = LABEL.ACR_CATEGORY_WRITE_ONLY.ToLanguageString(),
                    Color = 0x004CAF50
                },

                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "common.list",
                    IsSpecial = false,
                    AnalysisOrder = 6,
                    DisplayOrder = 6,
                    GroupIndex = 2,
                    Code = "L ".ToLanguageString(),
                    DisplayName = LABEL.ACR_CATEGORY_LIST.ToLanguageString(),
                    Color = 0x008BC34A
                },

                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "common.special",
                    IsSpecial = true,
                    AnalysisOrder = int.MaxValue,
                    DisplayOrder = 16,
                    GroupIndex = 3,
                    Code = "SP".ToLanguageString(),
                    DisplayName = LABEL.ACR_CATEGORY_SPECIAL.ToLanguageString(),
                    Color = 0x002196F3
                },

                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "fileSystem.restrictedModify",
                    IsSpecial = true,
                    TechnologyIds = [(int)Technology.FileSystem],
                    AnalysisOrder = 8,
                    DisplayOrder = 8,
                    GroupIndex = 3,
                    Code = "M-".ToLanguageString(),
                    DisplayName = LABEL.ACR_CATEGORY_RESTRICTED_MODIFY.ToLanguageString(),
                    Color = 0x004FC3F7
                },

                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "fileSystem.restrictedList",
                    IsSpecial = true,
                    TechnologyIds = [(int)Technology.FileSystem],
                    AnalysisOrder = 9,
                    DisplayOrder = 9,
                    GroupIndex = 3,
                    Code = "L-".ToLanguageString(),
                    DisplayName = LABEL.ACR_CATEGORY_RESTRICTED_LIST.ToLanguageString(),
                    Color = 0x0080DEEA
                },

                // Active Directory categories (display order 10-14)

                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "activeDirectory.readWriteProperty",
                    IsSpecial = true,
                    TechnologyIds = [(int)Technology.ActiveDirectory],
                    AnalysisOrder = 9,
                    DisplayOrder = 10,
                    GroupIndex = 3,
                    Code = "RWP".ToLanguageString(),
                    DisplayName = LABEL.ACR_CATEGORY_READ_WRITE_PROPERTY.ToLanguageString(),
                    Color = 0x00C8BA29
                },

                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "activeDirectory.readWritePropertyExtended",
                    IsSpecial = true,
                    TechnologyIds = [(int)Technology.ActiveDirectory],
                    AnalysisOrder = 9,
                    DisplayOrder = 11,
                    GroupIndex = 3,
                    Code = "RWP-E".ToLanguageString(),
                    DisplayName = LABEL.ACR_CATEGORY_READ_WRITE_PROPERTY_EXTENDED.ToLanguageString(),
                    Color = 0x009ABD76
                },

                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "activeDirectory.createDeleteChildElements",
                    IsSpecial = true,
                    TechnologyIds = [(int)Technology.ActiveDirectory],
                    AnalysisOrder = 9,
                    DisplayOrder = 12,
                    GroupIndex = 3,
                    Code = "CDC".ToLanguageString(),
                    DisplayName = LABEL.ACR_CATEGORY_CREATE_DELETE_CHILD_ELEMENTS.ToLanguageString(),
                    Color = 0x0055C4CF
                },

                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "activeDirectory.createDeleteListChildElements",
                    IsSpecial = true,
                    TechnologyIds = [(int)Technology.ActiveDirectory],
                    AnalysisOrder = 9,
                    DisplayOrder = 13,
                    GroupIndex = 3,
                    Code = "CDLC".ToLanguageString(),
                    DisplayName = LABEL.ACR_CATEGORY_CREATE_DELETE_LIST_CHILD_ELEMENTS.ToLanguageString(),
                    Color = 0x0029A4B0
                },

                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "activeDirectory.readControlAndProperty",
                    IsSpecial = true,
                    TechnologyIds = [(int)Technology.ActiveDirectory],
                    AnalysisOrder = 9,
                    DisplayOrder = 14,
                    GroupIndex = 3,
                    Code = "RCP".ToLanguageString(),
                    DisplayName = LABEL.ACR_CATEGORY_READ_CONTROL_AND_PROPERTY.ToLanguageString(),
                    Color = 0x00752DC2
                },

                // Windows Server User Rights (display order 1-45)

                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.denyServiceLogonRight",
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.WindowsServer],
                    AnalysisOrder = 1,
                    DisplayOrder = 1,
                    GroupIndex = 1,
                    Code = "DSLO".ToLanguageString(),
                    DisplayName = LABEL.AUDIT_SERVICE_DENY_LOGON.ToLanguageString(),
                    Color = 0x00AD0A0A
                },

                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.serviceLogonRight",
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.WindowsServer],
                    AnalysisOrder = 1,
                    DisplayOrder = 2,
                    GroupIndex = 2,
                    Code = "SVLO".ToLanguageString(),
                    DisplayName = LABEL.AUDIT_SERVICE_LOGON.ToLanguageString(),
                    Color = 0x000A40AD
                },

                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.denyInteractiveLogonRight",
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.WindowsServer],
                    AnalysisOrder = 1,
                    DisplayOrder = 3,
                    GroupIndex = 1,
                    Code = "DILO".ToLanguageString(),
                    DisplayName = LABEL.AUDIT_INTERACTIVE_DENY_LOGON.ToLanguageString(),
                    Color = 0x00B91111
                },

                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.interactiveLogonRight",
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.WindowsServer],
                    AnalysisOrder = 1,
                    DisplayOrder = 4,
                    GroupIndex = 2,
                    Code = "INLO".ToLanguageString(),
                    DisplayName = LABEL.AUDIT_INTERACTIVE_LOGON.ToLanguageString(),
                    Color = 0X001152B9
                },

                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.denyRemoteInteractiveLogonRight",
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.WindowsServer],
                    AnalysisOrder = 1,
                    DisplayOrder = 5,
                    GroupIndex = 1,
                    Code = "DRIL".ToLanguageString(),
                    DisplayName = LABEL.AUDIT_REMOTE_INTERACTIVE_DENY_LOGON.ToLanguageString(),
                    Color = 0X00C71A1A
                },

                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.remoteInteractiveLogonRight",
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.WindowsServer],
                    AnalysisOrder = 1,
                    DisplayOrder = 6,
                    GroupIndex = 2,
                    Code = "RILO".ToLanguageString(),
                    DisplayName = LABEL.AUDIT_REMOTE_INTERACTIVE_LOGON.ToLanguageString(),
                    Color = 0X001A67C7
                },

                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.denyNetworkLogonRight",
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.WindowsServer],
                    AnalysisOrder = 1,
                    DisplayOrder = 7,
                    GroupIndex = 1,
                    Code = "DNLO".ToLanguageString(),
                    DisplayName = LABEL.AUDIT_DENY_NETWORK_LOGON.ToLanguageString(),
                    Color = 0X00D43F3F
                },

                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.networkLogonRight",
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.WindowsServer],
                    AnalysisOrder = 1,
                    DisplayOrder = 8,
                    GroupIndex = 2,
                    Code = "NTLO".ToLanguageString(),
                    DisplayName = LABEL.AUDIT_NETWORK_LOGON.ToLanguageString(),
                    Color = 0X003F85D4
                },

                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.denyBatchLogonRight",
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.WindowsServer],
                    AnalysisOrder = 1,
                    DisplayOrder = 9,
                    GroupIndex = 1,
                    Code = "DBLO".ToLanguageString(),
                    DisplayName = LABEL.AUDIT_DENY_BATCH_LOGON.ToLanguageString(),
                    Color = 0X00E68E8E
                },

                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.batchLogonRight",
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.WindowsServer],
                    AnalysisOrder = 1,
                    DisplayOrder = 10,
                    GroupIndex = 2,
                    Code = "BALO".ToLanguageString(),
                    DisplayName = LABEL.AUDIT_BATCH_LOGON.ToLanguageString(),
                    Color = 0X008EB7E6
                },

                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.assignPrimaryTokenPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.WindowsServer],
                    AnalysisOrder = 1,
                    DisplayOrder = 11,
                    GroupIndex = 3,
                    Code = "APT".ToLanguageString(),
                    DisplayName = LABEL.AUDIT_ASSIGN_PRIMARY_TOKEN.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.auditPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.WindowsServer],
                    AnalysisOrder = 1,
                    DisplayOrder = 12,
                    GroupIndex = 3,
                    Code = "AUDT".ToLanguageString(),
                    DisplayName = LABEL.AUDIT_AUDIT.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.backupPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.WindowsServer],
                    AnalysisOrder = 1,
                    DisplayOrder = 13,
                    GroupIndex = 3,
                    Code = "BKUP".ToLanguageString(),
                    DisplayName = LABEL.AUDIT_BACKUP.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.changeNotifyPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.WindowsServer],
                    AnalysisOrder = 1,
                    DisplayOrder = 14,
                    GroupIndex = 3,
                    Code = "CHNT".ToLanguageString(),
                    DisplayName = LABEL.AUDIT_CHANGE_NOTIFY.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.createGlobalPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.WindowsServer],
                    AnalysisOrder = 1,
                    DisplayOrder = 15,
                    GroupIndex = 3,
                    Code = "CRGL".ToLanguageString(),
                    DisplayName = LABEL.AUDIT_CREATE_GLOBAL.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.createPagefilePrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.WindowsServer],
                    AnalysisOrder = 1,
                    DisplayOrder = 16,
                    GroupIndex = 3,
                    Code = "CRPF".ToLanguageString(),
                    DisplayName = LABEL.AUDIT_CREATE_PAGE_FILE.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.createPermanentPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.WindowsServer],
                    AnalysisOrder = 1,
                    DisplayOrder = 17,
                    GroupIndex = 3,
                    Code = "CRPM".ToLanguageString(),
                    DisplayName = LABEL.AUDIT_CREATE_PERMANENT.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.createSymbolicLinkPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.WindowsServer],
                    AnalysisOrder = 1,
                    DisplayOrder = 18,
                    GroupIndex = 3,
                    Code = "CRSY".ToLanguageString(),
                    DisplayName = LABEL.AUDIT_CREATE_SYMBOLIC_LINK.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.createTokenPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.WindowsServer],
                    AnalysisOrder = 1,
                    DisplayOrder = 19,
                    GroupIndex = 3,
                    Code = "CRTO".ToLanguageString(),
                    DisplayName = LABEL.AUDIT_CREATE_TOKEN.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.debugPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.WindowsServer],
                    AnalysisOrder = 1,
                    DisplayOrder = 20,
                    GroupIndex = 3,
                    Code = "DEBG".ToLanguageString(),
                    DisplayName = LABEL.AUDIT_DEBUG.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.delegateSessionUserImpersonatePrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.WindowsServer],
                    AnalysisOrder = 1,
                    DisplayOrder = 21,
                    GroupIndex = 3,
                    Code = "UIMP".ToLanguageString(),
                    DisplayName = LABEL.AUDIT_DELEGATE_SESSION_USER_IMPERSONATE.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.enableDelegationPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.WindowsServer],
                    AnalysisOrder = 1,
                    DisplayOrder = 22,
                    GroupIndex = 3,
                    Code = "ENDG".ToLanguageString(),
                    DisplayName = LABEL.AUDIT_ENABLE_DELEGATION.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.impersonatePrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.WindowsServer],
                    AnalysisOrder = 1,
                    DisplayOrder = 23,
                    GroupIndex = 3,
                    Code = "IMPE".ToLanguageString(),
                    DisplayName = LABEL.AUDIT_IMPERSONATE.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.increaseBasePriorityPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.WindowsServer],
                    AnalysisOrder = 1,
                    DisplayOrder = 24,
                    GroupIndex = 3,
                    Code = "PRIO".ToLanguageString(),
                    DisplayName = LABEL.AUDIT_INC_BASE_PRIORITY.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.increaseQuotaPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.WindowsServer],
                    AnalysisOrder = 1,
                    DisplayOrder = 25,
                    GroupIndex = 3,
                    Code = "QOTA".ToLanguageString(),
                    DisplayName = LABEL.AUDIT_INC_QUOTA.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.increaseWorkingSetPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.WindowsServer],
                    AnalysisOrder = 1,
                    DisplayOrder = 26,
                    GroupIndex = 3,
                    Code = "WRKS".ToLanguageString(),
                    DisplayName = LABEL.AUDIT_INC_WORKING_SET.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.loadDriverPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.WindowsServer],
                    AnalysisOrder = 1,
                    DisplayOrder = 27,
                    GroupIndex = 3,
                    Code = "LDDR".ToLanguageString(),
                    DisplayName = LABEL.AUDIT_LOAD_DRIVER.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.lockMemoryPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.WindowsServer],
                    AnalysisOrder = 1,
                    DisplayOrder = 28,
                    GroupIndex = 3,
                    Code = "LMEM".ToLanguageString(),
                    DisplayName = LABEL.AUDIT_LOCK_MEMORY.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.machineAccountPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.WindowsServer],
                    AnalysisOrder = 1,
                    DisplayOrder = 29,
                    GroupIndex = 3,
                    Code = "MAAC".ToLanguageString(),
                    DisplayName = LABEL.AUDIT_MACHINE_ACCOUNT.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.manageVolumePrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.WindowsServer],
                    AnalysisOrder = 1,
                    DisplayOrder = 30,
                    GroupIndex = 3,
                    Code = "MGVL".ToLanguageString(),
                    DisplayName = LABEL.AUDIT_MANAGE_VOLUME.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.profileSingleProcessPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.WindowsServer],
                    AnalysisOrder = 1,
                    DisplayOrder = 31,
                    GroupIndex = 3,
                    Code = "PRSP".ToLanguageString(),
                    DisplayName = LABEL.AUDIT_PROFILE_SINGLE_PROCESS.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.relabelPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.WindowsServer],
                    AnalysisOrder = 1,
                    DisplayOrder = 32,
                    GroupIndex = 3,
                    Code = "RELA".ToLanguageString(),
                    DisplayName = LABEL.AUDIT_RELABEL.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.remoteShutdownPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.WindowsServer],
                    AnalysisOrder = 1,
                    DisplayOrder = 33,
                    GroupIndex = 3,
                    Code = "RMSD".ToLanguageString(),
                    DisplayName = LABEL.AUDIT_REMOTE_SHUTDOWN.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.restorePrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.WindowsServer],
                    AnalysisOrder = 1,
                    DisplayOrder = 34,
                    GroupIndex = 3,
                    Code = "RSTR".ToLanguageString(),
                    DisplayName = LABEL.AUDIT_RESTORE.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.securityPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.WindowsServer],
                    AnalysisOrder = 1,
                    DisplayOrder = 35,
                    GroupIndex = 3,
                    Code = "SECU".ToLanguageString(),
                    DisplayName = LABEL.AUDIT_SECURITY.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.shutdownPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.WindowsServer],
                    AnalysisOrder = 1,
                    DisplayOrder = 36,
                    GroupIndex = 3,
                    Code = "SHDW".ToLanguageString(),
                    DisplayName = LABEL.AUDIT_SHUTDOWN.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.syncAgentPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.WindowsServer],
                    AnalysisOrder = 1,
                    DisplayOrder = 37,
                    GroupIndex = 3,
                    Code = "SYNC".ToLanguageString(),
                    DisplayName = LABEL.AUDIT_SYNC_AGENT.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.systemEnvironmentPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.WindowsServer],
                    AnalysisOrder = 1,
                    DisplayOrder = 38,
                    GroupIndex = 3,
                    Code = "SYEV".ToLanguageString(),
                    DisplayName = LABEL.AUDIT_SYSTEM_ENVIRONMENT.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.systemProfilePrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.WindowsServer],
                    AnalysisOrder = 1,
                    DisplayOrder = 39,
                    GroupIndex = 3,
                    Code = "SYPF".ToLanguageString(),
                    DisplayName = LABEL.AUDIT_SYSTEM_PROFILE.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.systemtimePrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.WindowsServer],
                    AnalysisOrder = 1,
                    DisplayOrder = 40,
                    GroupIndex = 3,
                    Code = "TIME".ToLanguageString(),
                    DisplayName = LABEL.AUDIT_SYSTEM_TIME.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.takeOwnershipPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.WindowsServer],
                    AnalysisOrder = 1,
                    DisplayOrder = 41,
                    GroupIndex = 3,
                    Code = "TKOW".ToLanguageString(),
                    DisplayName = LABEL.AUDIT_TAKE_OWNERSHIP.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.tcbPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.WindowsServer],
                    AnalysisOrder = 1,
                    DisplayOrder = 42,
                    GroupIndex = 3,
                    Code = "APSY".ToLanguageString(),
                    DisplayName = LABEL.AUDIT_TCB.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.timeZonePrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.WindowsServer],
                    AnalysisOrder = 1,
                    DisplayOrder = 43,
                    GroupIndex = 3,
                    Code = "TMZN".ToLanguageString(),
                    DisplayName = LABEL.AUDIT_TIME_ZONE.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.trustedCredManAccessPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.WindowsServer],
                    AnalysisOrder = 1,
                    DisplayOrder = 44,
                    GroupIndex = 3,
                    Code = "TCMA".ToLanguageString(),
                    DisplayName = LABEL.AUDIT_TRUSTED_CREDMAN_ACCESS.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.undockPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.WindowsServer],
                    AnalysisOrder = 1,
                    DisplayOrder = 45,
                    GroupIndex = 3,
                    Code = "UNDOC".ToLanguageString(),
                    DisplayName = LABEL.AUDIT_UNDOCK.ToLanguageString(),
                    Color = 0X00FFF75A
                },

                // Entra ID categories (display order 46-65)

                new AccessRightCategoryData
                {
                    Name = "entraId.assignLicense",
                    DisplayOrder = 46,
                    Code = "ASNLC".ToLanguageString(),
                    DisplayName = AUDIT.ENTRAID_ASSIGN_LICENSE.ToLanguageString(),
                    IsBuiltin = true,
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.EntraId],
                    AnalysisOrder = 1,
                    GroupIndex = 1,
                    Color = 0x0042A5F4
                },
                new AccessRightCategoryData
                {
                    Name = "entraId.create",
                    DisplayOrder = 47,
                    Code = "CRT".ToLanguageString(),
                    DisplayName = AUDIT.ENTRAID_CREATE.ToLanguageString(),
                    IsBuiltin = true,
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.EntraId],
                    AnalysisOrder = 1,
                    GroupIndex = 1,
                    Color = 0x0048B1BB
                },
                new AccessRightCategoryData
                {
                    Name = "entraId.delete",
                    DisplayOrder = 48,
                    Code = "DLT".ToLanguageString(),
                    DisplayName = AUDIT.ENTRAID_DELETE.ToLanguageString(),
                    IsBuiltin = true,
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.EntraId],
                    AnalysisOrder = 1,
                    GroupIndex = 1,
                    Color = 0x0048B1BB
                },
                new AccessRightCategoryData
                {
                    Name = "entraId.restore",
                    DisplayOrder = 49,
                    Code = "RSTR".ToLanguageString(),
                    DisplayName = AUDIT.ENTRAID_RESTORE.ToLanguageString(),
                    IsBuiltin = true,
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.EntraId],
                    AnalysisOrder = 1,
                    GroupIndex = 1,
                    Color = 0x0048B1BB
                },
                new AccessRightCategoryData
                {
                    Name = "entraId.enable",
                    DisplayOrder = 50,
                    Code = "ENBL".ToLanguageString(),
                    DisplayName = AUDIT.ENTRAID_ENABLE.ToLanguageString(),
                    IsBuiltin = true,
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.EntraId],
                    AnalysisOrder = 1,
                    GroupIndex = 1,
                    Color = 0x0048B1BB
                },
                new AccessRightCategoryData
                {
                    Name = "entraId.disable",
                    DisplayOrder = 51,
                    Code = "DSBL".ToLanguageString(),
                    DisplayName = AUDIT.ENTRAID_DISABLE.ToLanguageString(),
                    IsBuiltin = true,
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.EntraId],
                    AnalysisOrder = 1,
                    GroupIndex = 1,
                    Color = 0x0048B1BB
                },
                new AccessRightCategoryData
                {
                    Name = "entraId.inviteGuest",
                    DisplayOrder = 52,
                    Code = "INVGST".ToLanguageString(),
                    DisplayName = AUDIT.ENTRAID_INVITE_GUEST.ToLanguageString(),
                    IsBuiltin = true,
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.EntraId],
                    AnalysisOrder = 1,
                    GroupIndex = 1,
                    Color = 0x00FF9800
                },
                new AccessRightCategoryData
                {
                    Name = "entraId.createAsOwner",
                    DisplayOrder = 53,
                    Code = "OCRT".ToLanguageString(),
                    DisplayName = AUDIT.ENTRAID_CREATE_AS_OWNER.ToLanguageString(),
                    IsBuiltin = true,
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.EntraId],
                    AnalysisOrder = 1,
                    GroupIndex = 1,
                    Color = 0x0048B1BB
                },
                new AccessRightCategoryData
                {
                    Name = "entraId.convertExternalToInternalMemberUser",
                    DisplayOrder = 54,
                    Code = "EXINT".ToLanguageString(),
                    DisplayName = AUDIT.ENTRAID_CONVERT_EXTERNAL_TO_INTERNAL.ToLanguageString(),
                    IsBuiltin = true,
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.EntraId],
                    AnalysisOrder = 1,
                    GroupIndex = 1,
                    Color = 0x00FF9800
                },
                new AccessRightCategoryData
                {
                    Name = "entraId.invalidateAllRefreshTokens",
                    DisplayOrder = 55,
                    Code = "INVART".ToLanguageString(),
                    DisplayName = AUDIT.ENTRAID_INVALIDATE_ALL_REFRESH_TOKENS.ToLanguageString(),
                    IsBuiltin = true,
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.EntraId],
                    AnalysisOrder = 1,
                    GroupIndex = 1,
                    Color = 0x00894CCB
                },
                new AccessRightCategoryData
                {
                    Name = "entraId.reprocessLicenseAssignment",
                    DisplayOrder = 56,
                    Code = "RPLA".ToLanguageString(),
                    DisplayName = AUDIT.ENTRAID_REPROCESS_LICENSE_ASSIGNMENT.ToLanguageString(),
                    IsBuiltin = true,
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.EntraId],
                    AnalysisOrder = 1,
                    GroupIndex = 1,
                    Color = 0x0042A5F4
                },
                new AccessRightCategoryData
                {
                    Name = "entraId.getPasswordSingleSignOnCredentials",
                    DisplayOrder = 57,
                    Code = "GPWS".ToLanguageString(),
                    DisplayName = AUDIT.ENTRAID_GET_PASSWORD_SSO_CREDENTIALS.ToLanguageString(),
                    IsBuiltin = true,
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.EntraId],
                    AnalysisOrder = 1,
                    GroupIndex = 1,
                    Color = 0x00894CCB
                },
                new AccessRightCategoryData
                {
                    Name = "entraId.manage",
                    DisplayOrder = 58,
                    Code = "MANG".ToLanguageString(),
                    DisplayName = AUDIT.ENTRAID_MANAGE.ToLanguageString(),
                    IsBuiltin = true,
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.EntraId],
                    AnalysisOrder = 1,
                    GroupIndex = 1,
                    Color = 0x00FF9800
                },
                new AccessRightCategoryData
                {
                    Name = "entraId.activateServicePlan",
                    DisplayOrder = 59,
                    Code = "ACTPL".ToLanguageString(),
                    DisplayName = AUDIT.ENTRAID_ACTIVATE_SERVICE_PLAN.ToLanguageString(),
                    IsBuiltin = true,
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.EntraId],
                    AnalysisOrder = 1,
                    GroupIndex = 1,
                    Color = 0x0042A5F4
                },
                new AccessRightCategoryData
                {
                    Name = "entraId.custom",
                    DisplayOrder = 60,
                    Code = "CSTM".ToLanguageString(),
                    DisplayName = LABEL.ACR_CATEGORY_CUSTOM.ToLanguageString(),
                    IsBuiltin = true,
                    IsSpecial = true,
                    TechnologyIds = [(int)Technology.EntraId],
                    AnalysisOrder = 1,
                    GroupIndex = 1,
                    Color = 0x00FF9800
                },
                new AccessRightCategoryData
                {
                    Name = "entraId.managePasswordSingleSignOnCredentials",
                    DisplayOrder = 61,
                    Code = "MPWS".ToLanguageString(),
                    DisplayName = AUDIT.ENTRAID_MANAGE_PASSWORD_SSO_CREDENTIALS.ToLanguageString(),
                    IsBuiltin = true,
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.EntraId],
                    AnalysisOrder = 1,
                    GroupIndex = 1,
                    Color = 0x00894CCB
                },
                new AccessRightCategoryData
                {
                    Name = "entraId.managePermissionGrantsForAll.microsoft-application-admin",
                    DisplayOrder = 62,
                    Code = "MPGA".ToLanguageString(),
                    DisplayName = AUDIT.ENTRAID_MANAGE_PERMISSION_GRANTS_APP_ADMIN.ToLanguageString(),
                    IsBuiltin = true,
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.EntraId],
                    AnalysisOrder = 1,
                    GroupIndex = 1,
                    Color = 0x00894CCB
                },
                new AccessRightCategoryData
                {
                    Name = "entraId.managePermissionGrantsForAll.microsoft-company-admin",
                    DisplayOrder = 63,
                    Code = "MPGC".ToLanguageString(),
                    DisplayName = AUDIT.ENTRAID_MANAGE_PERMISSION_GRANTS_COMPANY_ADMIN.ToLanguageString(),
                    IsBuiltin = true,
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.EntraId],
                    AnalysisOrder = 1,
                    GroupIndex = 1,
                    Color = 0x00894CCB
                },
                new AccessRightCategoryData
                {
                    Name = "entraId.changePassword",
                    DisplayOrder = 64,
                    Code = "CHPW".ToLanguageString(),
                    DisplayName = LABEL.ENTRAID_CHANGE_PASSWORD.ToLanguageString(),
                    IsBuiltin = true,
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.EntraId],
                    AnalysisOrder = 1,
                    GroupIndex = 1,
                    Color = 0x00894CCB
                },
                new AccessRightCategoryData
                {
                    Name = "entraId.owner",
                    DisplayOrder = 65,
                    Code = "OWNR".ToLanguageString(),
                    DisplayName = LABEL.ENTRAID_OWNER.ToLanguageString(),
                    IsBuiltin = true,
                    IsSpecial = false,
                    TechnologyIds = [(int)Technology.EntraId],
                    AnalysisOrder = 1,
                    GroupIndex = 1,
                    Color = 0x00FE5722
                }
            ];
    }
}
