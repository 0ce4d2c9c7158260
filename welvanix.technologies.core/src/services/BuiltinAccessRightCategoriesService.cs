/*
 * Builds a fixed in-memory catalogue of access-right categories and hands it out through the
 * IBuiltinAccessRightCategories contract. The static import of
 * TechnologyLanguageStringResourceService lets each entry name its display text by a bare resource
 * identifier. ToLanguageString then turns both those identifiers and the short code literals into
 * the values that Code and DisplayName hold. The prefix of Name divides the entries into blocks:
 * common entries carry no TechnologyIds, while fileSystem, activeDirectory, windowsServer and
 * entraId entries each list one TechnologyIds value cast from the TechnologyIds enum. Nothing here
 * looks up or filters entries; the one method returns the whole array, so any selection by
 * technology, order or group happens in the caller.
 */
using welvanix.core.framework.extensions;
using welvanix.core.framework.services;
using welvanix.technologies.core.data;
using welvanix.technologies.core.interfaces;
using static welvanix.technologies.core.services.localization.TechnologyLanguageStringResourceService;
using welvanix.technologies.core.constants;


namespace welvanix.technologies.core.services
{
    /// <summary>
    /// Declares no state of its own besides the category array, so what it returns is fixed once an
    /// instance exists. Each instance builds its own array at construction. Every ToLanguageString
    /// call in the initializer therefore runs then, once per instance, and not on each
    /// GetBuiltinCategories call. Because the class is sealed, no subclass can replace or extend
    /// the list; a new category has to be added as an entry in the field initializer below.
    /// </summary>
    public sealed class BuiltinAccessRightCategoriesService : Service, IBuiltinAccessRightCategories
    {
        /// <summary>
        /// Returns the field itself, not a copy: every call on the same instance yields the same
        /// array object. A caller that reorders it, replaces a slot or changes a property of an
        /// element therefore changes what later callers see. A sorted or filtered view has to be
        /// built as a new sequence, for example with LINQ OrderBy on DisplayOrder, rather than by
        /// sorting this array in place. The method reads a field declared further down, which is
        /// fine because C# runs instance field initializers at construction, before the base
        /// constructor body, so the field is set before this method can be reached.
        /// </summary>
        public AccessRightCategoryData[] GetBuiltinCategories() =>
            builtinCategories;

        /// <summary>
        /// Position in the array carries no order by itself; DisplayOrder and AnalysisOrder do, and
        /// neither is unique across the array. DisplayOrder restarts per block: common.fullControl
        /// and windowsServer.denyServiceLogonRight both use 1, and common.special's 16 equals
        /// windowsServer.createPagefilePrivilege's. AnalysisOrder 9 is shared by
        /// fileSystem.restrictedList and every activeDirectory entry. Every windowsServer and
        /// entraId entry uses 1, while common.special uses int.MaxValue, so it sorts after all
        /// others in ascending order. Code repeats too: "RSTR" marks both
        /// windowsServer.restorePrivilege and entraId.restore. Name, prefixed by its block, differs
        /// on every entry.
        /// </summary>
        readonly AccessRightCategoryData[] builtinCategories =
            
            [

                // Common categories

                new AccessRightCategoryData
                {
                    // Entries in the common block set no TechnologyIds, which is what separates
                    // them from the technology-specific blocks further down; whatever default
                    // AccessRightCategoryData gives that property applies to them. Every common
                    // Code literal is two characters, and the single-letter ones ("R ", "W ", "L
                    // ") are padded with a trailing space to reach that width. Color literals are
                    // hex with a zero top byte in every entry; the 0x and 0X prefixes mean the
                    // same in C#, and most windowsServer privileges share 0X00FFF75A. GroupIndex
                    // stays within 1 to 3 across the whole array.
                    Name = "common.fullControl",
                    IsBuiltin = true,
                    IsSpecial = false,
                    AnalysisOrder = 1,
                    DisplayOrder = 1,
                    GroupIndex = 1,
                    Code = "FC".ToLanguageString(),
                    DisplayName = TechnologyAllAccessRightCategoryFullControlName.ToLanguageString(),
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
                    DisplayName = TechnologyAllAccessRightCategoryModifyName.ToLanguageString(),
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
                    DisplayName = TechnologyAllAccessRightCategoryReadAndExecuteName.ToLanguageString(),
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
                    DisplayName = TechnologyAllAccessRightCategoryReadOnlyName.ToLanguageString(),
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
                    DisplayName = TechnologyAllAccessRightCategoryWriteOnlyName.ToLanguageString(),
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
                    DisplayName = TechnologyAllAccessRightCategoryListName.ToLanguageString(),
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
                    DisplayName = TechnologyAllAccessRightCategorySpecialName.ToLanguageString(),
                    Color = 0x002196F3
                },

                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "fileSystem.restrictedModify",
                    IsSpecial = true,
                    TechnologyIds = [(int)TechnologyIds.FileSystem],
                    AnalysisOrder = 8,
                    DisplayOrder = 8,
                    GroupIndex = 3,
                    Code = "M-".ToLanguageString(),
                    DisplayName = TechnologyAllAccessRightCategoryRestrictedModifyName.ToLanguageString(),
                    Color = 0x004FC3F7
                },

                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "fileSystem.restrictedList",
                    IsSpecial = true,
                    TechnologyIds = [(int)TechnologyIds.FileSystem],
                    AnalysisOrder = 9,
                    DisplayOrder = 9,
                    GroupIndex = 3,
                    Code = "L-".ToLanguageString(),
                    DisplayName = TechnologyAllAccessRightCategoryRestrictedListName.ToLanguageString(),
                    Color = 0x0080DEEA
                },

                // Active Directory categories (display order 10-14)

                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "activeDirectory.readWriteProperty",
                    IsSpecial = true,
                    TechnologyIds = [(int)TechnologyIds.ActiveDirectory],
                    AnalysisOrder = 9,
                    DisplayOrder = 10,
                    GroupIndex = 3,
                    Code = "RWP".ToLanguageString(),
                    DisplayName = TechnologyAdAccessRightCategoryReadWritePropertyName.ToLanguageString(),
                    Color = 0x00C8BA29
                },

                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "activeDirectory.readWritePropertyExtended",
                    IsSpecial = true,
                    TechnologyIds = [(int)TechnologyIds.ActiveDirectory],
                    AnalysisOrder = 9,
                    DisplayOrder = 11,
                    GroupIndex = 3,
                    Code = "RWP-E".ToLanguageString(),
                    DisplayName = TechnologyAdAccessRightCategoryReadWritePropertyExtentedName.ToLanguageString(),
                    Color = 0x009ABD76
                },

                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "activeDirectory.createDeleteChildElements",
                    IsSpecial = true,
                    TechnologyIds = [(int)TechnologyIds.ActiveDirectory],
                    AnalysisOrder = 9,
                    DisplayOrder = 12,
                    GroupIndex = 3,
                    Code = "CDC".ToLanguageString(),
                    DisplayName = TechnologyAdAccessRightCategoryCreateDeleteChildElementsName.ToLanguageString(),
                    Color = 0x0055C4CF
                },

                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "activeDirectory.createDeleteListChildElements",
                    IsSpecial = true,
                    TechnologyIds = [(int)TechnologyIds.ActiveDirectory],
                    AnalysisOrder = 9,
                    DisplayOrder = 13,
                    GroupIndex = 3,
                    Code = "CDLC".ToLanguageString(),
                    DisplayName = TechnologyAdAccessRightCategoryCreateDeleteListChildElementsName.ToLanguageString(),
                    Color = 0x0029A4B0
                },

                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "activeDirectory.readControlAndProperty",
                    IsSpecial = true,
                    TechnologyIds = [(int)TechnologyIds.ActiveDirectory],
                    AnalysisOrder = 9,
                    DisplayOrder = 14,
                    GroupIndex = 3,
                    Code = "RCP".ToLanguageString(),
                    DisplayName = TechnologyAdAccessRightCategoryReadControlAndPropertyName.ToLanguageString(),
                    Color = 0x00752DC2
                },

                // Windows Server User Rights (display order 1-45)

                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.denyServiceLogonRight",
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.WindowsLocalUserManager],
                    AnalysisOrder = 1,
                    DisplayOrder = 1,
                    GroupIndex = 1,
                    Code = "DSLO".ToLanguageString(),
                    DisplayName = TechnologyWindowsServerAccessCategoryDenyServiceLogonRight.ToLanguageString(),
                    Color = 0x00AD0A0A
                },

                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.serviceLogonRight",
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.WindowsLocalUserManager],
                    AnalysisOrder = 1,
                    DisplayOrder = 2,
                    GroupIndex = 2,
                    Code = "SVLO".ToLanguageString(),
                    DisplayName = TechnologyWindowsServerAccessCategoryServiceLogonRight.ToLanguageString(),
                    Color = 0x000A40AD
                },

                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.denyInteractiveLogonRight",
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.WindowsLocalUserManager],
                    AnalysisOrder = 1,
                    DisplayOrder = 3,
                    GroupIndex = 1,
                    Code = "DILO".ToLanguageString(),
                    DisplayName = TechnologyWindowsServerAccessCategoryDenyInteractiveLogonRight.ToLanguageString(),
                    Color = 0x00B91111
                },

                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.interactiveLogonRight",
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.WindowsLocalUserManager],
                    AnalysisOrder = 1,
                    DisplayOrder = 4,
                    GroupIndex = 2,
                    Code = "INLO".ToLanguageString(),
                    DisplayName = TechnologyWindowsServerAccessCategoryInteractiveLogonRight.ToLanguageString(),
                    Color = 0X001152B9
                },

                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.denyRemoteInteractiveLogonRight",
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.WindowsLocalUserManager],
                    AnalysisOrder = 1,
                    DisplayOrder = 5,
                    GroupIndex = 1,
                    Code = "DRIL".ToLanguageString(),
                    DisplayName = TechnologyWindowsServerAccessCategoryDenyRemoteInteractiveLogonRight.ToLanguageString(),
                    Color = 0X00C71A1A
                },

                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.remoteInteractiveLogonRight",
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.WindowsLocalUserManager],
                    AnalysisOrder = 1,
                    DisplayOrder = 6,
                    GroupIndex = 2,
                    Code = "RILO".ToLanguageString(),
                    DisplayName = TechnologyWindowsServerAccessCategoryRemoteInteractiveLogonRight.ToLanguageString(),
                    Color = 0X001A67C7
                },

                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.denyNetworkLogonRight",
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.WindowsLocalUserManager],
                    AnalysisOrder = 1,
                    DisplayOrder = 7,
                    GroupIndex = 1,
                    Code = "DNLO".ToLanguageString(),
                    DisplayName = TechnologyWindowsServerAccessCategoryDenyNetworkLogonRight.ToLanguageString(),
                    Color = 0X00D43F3F
                },

                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.networkLogonRight",
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.WindowsLocalUserManager],
                    AnalysisOrder = 1,
                    DisplayOrder = 8,
                    GroupIndex = 2,
                    Code = "NTLO".ToLanguageString(),
                    DisplayName = TechnologyWindowsServerAccessCategoryNetworkLogonRight.ToLanguageString(),
                    Color = 0X003F85D4
                },

                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.denyBatchLogonRight",
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.WindowsLocalUserManager],
                    AnalysisOrder = 1,
                    DisplayOrder = 9,
                    GroupIndex = 1,
                    Code = "DBLO".ToLanguageString(),
                    DisplayName = TechnologyWindowsServerAccessCategoryDenyBatchLogonRight.ToLanguageString(),
                    Color = 0X00E68E8E
                },

                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.batchLogonRight",
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.WindowsLocalUserManager],
                    AnalysisOrder = 1,
                    DisplayOrder = 10,
                    GroupIndex = 2,
                    Code = "BALO".ToLanguageString(),
                    DisplayName = TechnologyWindowsServerAccessCategoryBatchLogonRight.ToLanguageString(),
                    Color = 0X008EB7E6
                },

                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.assignPrimaryTokenPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.WindowsLocalUserManager],
                    AnalysisOrder = 1,
                    DisplayOrder = 11,
                    GroupIndex = 3,
                    Code = "APT".ToLanguageString(),
                    DisplayName = TechnologyWindowsServerAccessCategoryAssignPrimaryTokenPrivilege.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.auditPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.WindowsLocalUserManager],
                    AnalysisOrder = 1,
                    DisplayOrder = 12,
                    GroupIndex = 3,
                    Code = "AUDT".ToLanguageString(),
                    DisplayName = TechnologyWindowsServerAccessCategoryAuditPrivilege.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.backupPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.WindowsLocalUserManager],
                    AnalysisOrder = 1,
                    DisplayOrder = 13,
                    GroupIndex = 3,
                    Code = "BKUP".ToLanguageString(),
                    DisplayName = TechnologyWindowsServerAccessCategoryBackupPrivilege.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.changeNotifyPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.WindowsLocalUserManager],
                    AnalysisOrder = 1,
                    DisplayOrder = 14,
                    GroupIndex = 3,
                    Code = "CHNT".ToLanguageString(),
                    DisplayName = TechnologyWindowsServerAccessCategoryChangeNotifyPrivilege.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.createGlobalPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.WindowsLocalUserManager],
                    AnalysisOrder = 1,
                    DisplayOrder = 15,
                    GroupIndex = 3,
                    Code = "CRGL".ToLanguageString(),
                    DisplayName = TechnologyWindowsServerAccessCategoryCreateGlobalPrivilege.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.createPagefilePrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.WindowsLocalUserManager],
                    AnalysisOrder = 1,
                    DisplayOrder = 16,
                    GroupIndex = 3,
                    Code = "CRPF".ToLanguageString(),
                    DisplayName = TechnologyWindowsServerAccessCategoryCreatePagefilePrivilege.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.createPermanentPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.WindowsLocalUserManager],
                    AnalysisOrder = 1,
                    DisplayOrder = 17,
                    GroupIndex = 3,
                    Code = "CRPM".ToLanguageString(),
                    DisplayName = TechnologyWindowsServerAccessCategoryCreatePermanentPrivilege.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.createSymbolicLinkPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.WindowsLocalUserManager],
                    AnalysisOrder = 1,
                    DisplayOrder = 18,
                    GroupIndex = 3,
                    Code = "CRSY".ToLanguageString(),
                    DisplayName = TechnologyWindowsServerAccessCategoryCreateSymbolicLinkPrivilege.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.createTokenPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.WindowsLocalUserManager],
                    AnalysisOrder = 1,
                    DisplayOrder = 19,
                    GroupIndex = 3,
                    Code = "CRTO".ToLanguageString(),
                    DisplayName = TechnologyWindowsServerAccessCategoryCreateTokenPrivilege.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.debugPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.WindowsLocalUserManager],
                    AnalysisOrder = 1,
                    DisplayOrder = 20,
                    GroupIndex = 3,
                    Code = "DEBG".ToLanguageString(),
                    DisplayName = TechnologyWindowsServerAccessCategoryDebugPrivilege.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.delegateSessionUserImpersonatePrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.WindowsLocalUserManager],
                    AnalysisOrder = 1,
                    DisplayOrder = 21,
                    GroupIndex = 3,
                    Code = "UIMP".ToLanguageString(),
                    DisplayName = TechnologyWindowsServerAccessCategoryDelegateSessionUserImpersonatePrivilege.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.enableDelegationPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.WindowsLocalUserManager],
                    AnalysisOrder = 1,
                    DisplayOrder = 22,
                    GroupIndex = 3,
                    Code = "ENDG".ToLanguageString(),
                    DisplayName = TechnologyWindowsServerAccessCategoryEnableDelegationPrivilege.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.impersonatePrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.WindowsLocalUserManager],
                    AnalysisOrder = 1,
                    DisplayOrder = 23,
                    GroupIndex = 3,
                    Code = "IMPE".ToLanguageString(),
                    DisplayName = TechnologyWindowsServerAccessCategoryImpersonatePrivilege.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.increaseBasePriorityPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.WindowsLocalUserManager],
                    AnalysisOrder = 1,
                    DisplayOrder = 24,
                    GroupIndex = 3,
                    Code = "PRIO".ToLanguageString(),
                    DisplayName = TechnologyWindowsServerAccessCategoryIncreaseBasePriorityPrivilege.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.increaseQuotaPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.WindowsLocalUserManager],
                    AnalysisOrder = 1,
                    DisplayOrder = 25,
                    GroupIndex = 3,
                    Code = "QOTA".ToLanguageString(),
                    DisplayName = TechnologyWindowsServerAccessCategoryIncreaseQuotaPrivilege.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.increaseWorkingSetPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.WindowsLocalUserManager],
                    AnalysisOrder = 1,
                    DisplayOrder = 26,
                    GroupIndex = 3,
                    Code = "WRKS".ToLanguageString(),
                    DisplayName = TechnologyWindowsServerAccessCategoryIncreaseWorkingSetPrivilege.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.loadDriverPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.WindowsLocalUserManager],
                    AnalysisOrder = 1,
                    DisplayOrder = 27,
                    GroupIndex = 3,
                    Code = "LDDR".ToLanguageString(),
                    DisplayName = TechnologyWindowsServerAccessCategoryLoadDriverPrivilege.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.lockMemoryPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.WindowsLocalUserManager],
                    AnalysisOrder = 1,
                    DisplayOrder = 28,
                    GroupIndex = 3,
                    Code = "LMEM".ToLanguageString(),
                    DisplayName = TechnologyWindowsServerAccessCategoryLockMemoryPrivilege.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.machineAccountPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.WindowsLocalUserManager],
                    AnalysisOrder = 1,
                    DisplayOrder = 29,
                    GroupIndex = 3,
                    Code = "MAAC".ToLanguageString(),
                    DisplayName = TechnologyWindowsServerAccessCategoryMachineAccountPrivilege.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.manageVolumePrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.WindowsLocalUserManager],
                    AnalysisOrder = 1,
                    DisplayOrder = 30,
                    GroupIndex = 3,
                    Code = "MGVL".ToLanguageString(),
                    DisplayName = TechnologyWindowsServerAccessCategoryManageVolumePrivilege.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.profileSingleProcessPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.WindowsLocalUserManager],
                    AnalysisOrder = 1,
                    DisplayOrder = 31,
                    GroupIndex = 3,
                    Code = "PRSP".ToLanguageString(),
                    DisplayName = TechnologyWindowsServerAccessCategoryProfileSingleProcessPrivilege.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.relabelPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.WindowsLocalUserManager],
                    AnalysisOrder = 1,
                    DisplayOrder = 32,
                    GroupIndex = 3,
                    Code = "RELA".ToLanguageString(),
                    DisplayName = TechnologyWindowsServerAccessCategoryRelabelPrivilege.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.remoteShutdownPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.WindowsLocalUserManager],
                    AnalysisOrder = 1,
                    DisplayOrder = 33,
                    GroupIndex = 3,
                    Code = "RMSD".ToLanguageString(),
                    DisplayName = TechnologyWindowsServerAccessCategoryRemoteShutdownPrivilege.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.restorePrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.WindowsLocalUserManager],
                    AnalysisOrder = 1,
                    DisplayOrder = 34,
                    GroupIndex = 3,
                    Code = "RSTR".ToLanguageString(),
                    DisplayName = TechnologyWindowsServerAccessCategoryRestorePrivilege.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.securityPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.WindowsLocalUserManager],
                    AnalysisOrder = 1,
                    DisplayOrder = 35,
                    GroupIndex = 3,
                    Code = "SECU".ToLanguageString(),
                    DisplayName = TechnologyWindowsServerAccessCategorySecurityPrivilege.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.shutdownPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.WindowsLocalUserManager],
                    AnalysisOrder = 1,
                    DisplayOrder = 36,
                    GroupIndex = 3,
                    Code = "SHDW".ToLanguageString(),
                    DisplayName = TechnologyWindowsServerAccessCategoryShutdownPrivilege.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.syncAgentPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.WindowsLocalUserManager],
                    AnalysisOrder = 1,
                    DisplayOrder = 37,
                    GroupIndex = 3,
                    Code = "SYNC".ToLanguageString(),
                    DisplayName = TechnologyWindowsServerAccessCategorySyncAgentPrivilege.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.systemEnvironmentPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.WindowsLocalUserManager],
                    AnalysisOrder = 1,
                    DisplayOrder = 38,
                    GroupIndex = 3,
                    Code = "SYEV".ToLanguageString(),
                    DisplayName = TechnologyWindowsServerAccessCategorySystemEnvironmentPrivilege.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.systemProfilePrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.WindowsLocalUserManager],
                    AnalysisOrder = 1,
                    DisplayOrder = 39,
                    GroupIndex = 3,
                    Code = "SYPF".ToLanguageString(),
                    DisplayName = TechnologyWindowsServerAccessCategorySystemProfilePrivilege.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.systemtimePrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.WindowsLocalUserManager],
                    AnalysisOrder = 1,
                    DisplayOrder = 40,
                    GroupIndex = 3,
                    Code = "TIME".ToLanguageString(),
                    DisplayName = TechnologyWindowsServerAccessCategorySystemtimePrivilege.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.takeOwnershipPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.WindowsLocalUserManager],
                    AnalysisOrder = 1,
                    DisplayOrder = 41,
                    GroupIndex = 3,
                    Code = "TKOW".ToLanguageString(),
                    DisplayName = TechnologyWindowsServerAccessCategoryTakeOwnershipPrivilege.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.tcbPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.WindowsLocalUserManager],
                    AnalysisOrder = 1,
                    DisplayOrder = 42,
                    GroupIndex = 3,
                    Code = "APSY".ToLanguageString(),
                    DisplayName = TechnologyWindowsServerAccessCategoryTcbPrivilege.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.timeZonePrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.WindowsLocalUserManager],
                    AnalysisOrder = 1,
                    DisplayOrder = 43,
                    GroupIndex = 3,
                    Code = "TMZN".ToLanguageString(),
                    DisplayName = TechnologyWindowsServerAccessCategoryTimeZonePrivilege.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.trustedCredManAccessPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.WindowsLocalUserManager],
                    AnalysisOrder = 1,
                    DisplayOrder = 44,
                    GroupIndex = 3,
                    Code = "TCMA".ToLanguageString(),
                    DisplayName = TechnologyWindowsServerAccessCategoryTrustedCredManAccessPrivilege.ToLanguageString(),
                    Color = 0X00FFF75A
                },
                new AccessRightCategoryData
                {
                    IsBuiltin = true,
                    Name = "windowsServer.undockPrivilege",
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.WindowsLocalUserManager],
                    AnalysisOrder = 1,
                    DisplayOrder = 45,
                    GroupIndex = 3,
                    Code = "UNDOC".ToLanguageString(),
                    DisplayName = TechnologyWindowsServerAccessCategoryUndockPrivilege.ToLanguageString(),
                    Color = 0X00FFF75A
                },

                // Entra ID categories (display order 46-65)

                new AccessRightCategoryData
                {
                    Name = "entraId.assignLicense",
                    DisplayOrder = 46,
                    Code = "ASNLC".ToLanguageString(),
                    DisplayName = TechnologyEntraIdAssignLicense.ToLanguageString(),
                    IsBuiltin = true,
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.EntraId],
                    AnalysisOrder = 1,
                    GroupIndex = 1,
                    Color = 0x0042A5F4
                },
                new AccessRightCategoryData
                {
                    Name = "entraId.create",
                    DisplayOrder = 47,
                    Code = "CRT".ToLanguageString(),
                    DisplayName = TechnologyEntraIdCreate.ToLanguageString(),
                    IsBuiltin = true,
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.EntraId],
                    AnalysisOrder = 1,
                    GroupIndex = 1,
                    Color = 0x0048B1BB
                },
                new AccessRightCategoryData
                {
                    Name = "entraId.delete",
                    DisplayOrder = 48,
                    Code = "DLT".ToLanguageString(),
                    DisplayName = TechnologyEntraIdDelete.ToLanguageString(),
                    IsBuiltin = true,
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.EntraId],
                    AnalysisOrder = 1,
                    GroupIndex = 1,
                    Color = 0x0048B1BB
                },
                new AccessRightCategoryData
                {
                    Name = "entraId.restore",
                    DisplayOrder = 49,
                    Code = "RSTR".ToLanguageString(),
                    DisplayName = TechnologyEntraIdRestore.ToLanguageString(),
                    IsBuiltin = true,
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.EntraId],
                    AnalysisOrder = 1,
                    GroupIndex = 1,
                    Color = 0x0048B1BB
                },
                new AccessRightCategoryData
                {
                    Name = "entraId.enable",
                    DisplayOrder = 50,
                    Code = "ENBL".ToLanguageString(),
                    DisplayName = TechnologyEntraIdEnable.ToLanguageString(),
                    IsBuiltin = true,
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.EntraId],
                    AnalysisOrder = 1,
                    GroupIndex = 1,
                    Color = 0x0048B1BB
                },
                new AccessRightCategoryData
                {
                    Name = "entraId.disable",
                    DisplayOrder = 51,
                    Code = "DSBL".ToLanguageString(),
                    DisplayName = TechnologyEntraIdDisable.ToLanguageString(),
                    IsBuiltin = true,
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.EntraId],
                    AnalysisOrder = 1,
                    GroupIndex = 1,
                    Color = 0x0048B1BB
                },
                new AccessRightCategoryData
                {
                    Name = "entraId.inviteGuest",
                    DisplayOrder = 52,
                    Code = "INVGST".ToLanguageString(),
                    DisplayName = TechnologyEntraIdInviteGuest.ToLanguageString(),
                    IsBuiltin = true,
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.EntraId],
                    AnalysisOrder = 1,
                    GroupIndex = 1,
                    Color = 0x00FF9800
                },
                new AccessRightCategoryData
                {
                    Name = "entraId.createAsOwner",
                    DisplayOrder = 53,
                    Code = "OCRT".ToLanguageString(),
                    DisplayName = TechnologyEntraIdCreateAsOwner.ToLanguageString(),
                    IsBuiltin = true,
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.EntraId],
                    AnalysisOrder = 1,
                    GroupIndex = 1,
                    Color = 0x0048B1BB
                },
                new AccessRightCategoryData
                {
                    Name = "entraId.convertExternalToInternalMemberUser",
                    DisplayOrder = 54,
                    Code = "EXINT".ToLanguageString(),
                    DisplayName = TechnologyEntraIdConvertExternalToInternalMemberUser.ToLanguageString(),
                    IsBuiltin = true,
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.EntraId],
                    AnalysisOrder = 1,
                    GroupIndex = 1,
                    Color = 0x00FF9800
                },
                new AccessRightCategoryData
                {
                    Name = "entraId.invalidateAllRefreshTokens",
                    DisplayOrder = 55,
                    Code = "INVART".ToLanguageString(),
                    DisplayName = TechnologyEntraIdInvalidateAllRefreshTokens.ToLanguageString(),
                    IsBuiltin = true,
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.EntraId],
                    AnalysisOrder = 1,
                    GroupIndex = 1,
                    Color = 0x00894CCB
                },
                new AccessRightCategoryData
                {
                    Name = "entraId.reprocessLicenseAssignment",
                    DisplayOrder = 56,
                    Code = "RPLA".ToLanguageString(),
                    DisplayName = TechnologyEntraIdReprocessLicenseAssignment.ToLanguageString(),
                    IsBuiltin = true,
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.EntraId],
                    AnalysisOrder = 1,
                    GroupIndex = 1,
                    Color = 0x0042A5F4
                },
                new AccessRightCategoryData
                {
                    Name = "entraId.getPasswordSingleSignOnCredentials",
                    DisplayOrder = 57,
                    Code = "GPWS".ToLanguageString(),
                    DisplayName = TechnologyEntraIdGetPasswordSingleSignOnCredentials.ToLanguageString(),
                    IsBuiltin = true,
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.EntraId],
                    AnalysisOrder = 1,
                    GroupIndex = 1,
                    Color = 0x00894CCB
                },
                new AccessRightCategoryData
                {
                    Name = "entraId.manage",
                    DisplayOrder = 58,
                    Code = "MANG".ToLanguageString(),
                    DisplayName = TechnologyEntraIdManage.ToLanguageString(),
                    IsBuiltin = true,
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.EntraId],
                    AnalysisOrder = 1,
                    GroupIndex = 1,
                    Color = 0x00FF9800
                },
                new AccessRightCategoryData
                {
                    Name = "entraId.activateServicePlan",
                    DisplayOrder = 59,
                    Code = "ACTPL".ToLanguageString(),
                    DisplayName = TechnologyEntraIdActivateServicePlan.ToLanguageString(),
                    IsBuiltin = true,
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.EntraId],
                    AnalysisOrder = 1,
                    GroupIndex = 1,
                    Color = 0x0042A5F4
                },
                new AccessRightCategoryData
                {
                    Name = "entraId.custom",
                    DisplayOrder = 60,
                    Code = "CSTM".ToLanguageString(),
                    DisplayName = TechnologyEntraIdCustom.ToLanguageString(),
                    IsBuiltin = true,
                    IsSpecial = true,
                    TechnologyIds = [(int)TechnologyIds.EntraId],
                    AnalysisOrder = 1,
                    GroupIndex = 1,
                    Color = 0x00FF9800
                },
                new AccessRightCategoryData
                {
                    Name = "entraId.managePasswordSingleSignOnCredentials",
                    DisplayOrder = 61,
                    Code = "MPWS".ToLanguageString(),
                    DisplayName = TechnologyEntraIdManagePasswordSingleSignOnCredentials.ToLanguageString(),
                    IsBuiltin = true,
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.EntraId],
                    AnalysisOrder = 1,
                    GroupIndex = 1,
                    Color = 0x00894CCB
                },
                new AccessRightCategoryData
                {
                    Name = "entraId.managePermissionGrantsForAll.microsoft-application-admin",
                    DisplayOrder = 62,
                    Code = "MPGA".ToLanguageString(),
                    DisplayName = TechnologyEntraIdManagePermissionGrantsForAllMicrosoftApplicationAdmin.ToLanguageString(),
                    IsBuiltin = true,
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.EntraId],
                    AnalysisOrder = 1,
                    GroupIndex = 1,
                    Color = 0x00894CCB
                },
                new AccessRightCategoryData
                {
                    Name = "entraId.managePermissionGrantsForAll.microsoft-company-admin",
                    DisplayOrder = 63,
                    Code = "MPGC".ToLanguageString(),
                    DisplayName = TechnologyEntraIdManagePermissionGrantsForAllMicrosoftCompanyAdmin.ToLanguageString(),
                    IsBuiltin = true,
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.EntraId],
                    AnalysisOrder = 1,
                    GroupIndex = 1,
                    Color = 0x00894CCB
                },
                new AccessRightCategoryData
                {
                    Name = "entraId.changePassword",
                    DisplayOrder = 64,
                    Code = "CHPW".ToLanguageString(),
                    DisplayName = TechnologyEntraIdChangePassword.ToLanguageString(),
                    IsBuiltin = true,
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.EntraId],
                    AnalysisOrder = 1,
                    GroupIndex = 1,
                    Color = 0x00894CCB
                },
                new AccessRightCategoryData
                {
                    Name = "entraId.owner",
                    DisplayOrder = 65,
                    Code = "OWNR".ToLanguageString(),
                    DisplayName = TechnologyEntraIdOwner.ToLanguageString(),
                    IsBuiltin = true,
                    IsSpecial = false,
                    TechnologyIds = [(int)TechnologyIds.EntraId],
                    AnalysisOrder = 1,
                    GroupIndex = 1,
                    Color = 0x00FE5722
                }
            ];
    }
}
