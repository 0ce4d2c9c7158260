/*
 * Declares a partial Service that holds named int identifiers for localized texts and gives this
 * module's string table to the language-string registry when the service loads. The constants fall
 * into numeric bands by area: shared analyzers, scanner and modification messages, status texts,
 * access-right categories, modification actions, auto clean-up options, account analysis progress,
 * Fs and Ad analyzers, Windows Server rights, EntraId items, exceptions, modification result codes
 * and resource analysis texts. Load is the only runtime path. It runs the base Load and then
 * passes moduleLanguageStrings to the injected ILanguageStrings, so both must be set before Load
 * runs.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.localization;
using welvanix.core.framework.services;

namespace welvanix.technologies.core.services.localization
{
    public sealed partial class TechnologyLanguageStringResourceService : Service
    {
        /// <summary>
        /// Each identifier is a public const int, so the compiler copies the value into every
        /// caller that names it. If a number here changes, callers in other assemblies must be
        /// rebuilt, or they keep the old value. The names carry the meaning; the numbers only have
        /// to be distinct, and no two constants in this class declaration share a value. This first
        /// band, 100 to 118, holds analyzer texts as Name, Description and Explanation triples: 100
        /// to 102 for creator owner, 103 to 105 for owner account reference, and so on.
        /// </summary>
        public const int TechnologyAllAnalyzerCreatorOwnerName = 100;
        public const int TechnologyAllAnalyzerCreatorOwnerDescription = 101;
        public const int TechnologyAllAnalyzerCreatorOwnerExplanation = 102;
        public const int TechnologyAllAnalyzerOwnerAccountReferenceName = 103;
        public const int TechnologyAllAnalyzerOwnerAccountReferenceDescription = 104;
        public const int TechnologyAllAnalyzerOwnerAccountReferenceExplanation = 105;
        public const int TechnologyAllAnalyzerRedundantPermissionsName = 106;
        public const int TechnologyAllAnalyzerRedundantPermissionsDescription = 107;
        public const int TechnologyAllAnalyzerRedundantPermissionsExplanation = 108;
        public const int TechnologyFsAnalyzerRestrictedModifyName = 109;
        public const int TechnologyFsAnalyzerRestrictedModifyDescription = 110;
        public const int TechnologyFsAnalyzerRestrictedModifyExplanation = 111;
        public const int TechnologyAllAnalyzerUnresolvedAccountReferenceName = 112;
        public const int TechnologyAllAnalyzerUnresolvedAccountReferenceDescription = 113;
        public const int TechnologyAllAnalyzerUnresolvedAccountReferenceExplanation = 114;
        /// <summary>
        /// The entries from 115 to 118 are single hint explanations, not triples. The Ad
        /// access-right names declared further down take 120 to 128, so below 130 only 119 and 129
        /// are free.
        /// </summary>
        public const int TechnologyAllAnalyzerHintUnresolvedAccountReferenceExplanation = 115;
        public const int TechnologyAllAnalyzerHintInheritedShareExplanation = 116;
        public const int TechnologyAllAnalyzerHintCreatorOwnerExplanation = 117;
        public const int TechnologyAllAnalyzerHintOwnerAccountReferenceExplanation = 118;

        /// <summary>
        /// Scanner error and ignore messages use 130 to 136. Numbers 137 to 139 are free, and
        /// modification texts start at 140.
        /// </summary>
        public const int TechnologyAllScannerErrorReadingChildren = 130;
        public const int TechnologyAllScannerErrorReadingObject = 131;
        public const int TechnologyAllScannerIgnoreObjectBlacklist = 132;
        public const int TechnologyAllScannerIgnoreObjectScanDepth = 133;
        public const int TechnologyAllScannerErrorUsingCredential = 134;
        public const int TechnologyAllScannerErrorCredentialDoesNotExist = 135;
        public const int TechnologyAllScannerErrorQueryingObjects = 136;
        /// <summary>
        /// 140 and 141 are the error and warning forms of a failed modification. 142 to 149 pair a
        /// Name with a Description for task, sequence, start and finish, and each pair starts on an
        /// even number.
        /// </summary>
        public const int TechnologyAllModifyErrorFailed = 140;
        public const int TechnologyAllModifyWarningFailed = 141;
        public const int TechnologyAllModifyTaskName = 142;
        public const int TechnologyAllModifyTaskDescription = 143;
        public const int TechnologyAllModifySequenceName = 144;
        public const int TechnologyAllModifySequenceDescription = 145;
        public const int TechnologyAllModifyStartName = 146;
        public const int TechnologyAllModifyStartDescription = 147;
        public const int TechnologyAllModifyFinishName = 148;
        public const int TechnologyAllModifyFinishDescription = 149;

        /// <summary>
        /// Scanner status texts use 150 to 159. Query sits at 159, after the finished summary at
        /// 158, so the numbers do not follow the order of the scan steps.
        /// </summary>
        public const int TechnologyAllStatusScannerExecution = 150;
        public const int TechnologyAllStatusScannerFinished = 151;
        public const int TechnologyAllStatusScannerCalculatingNestedSet = 152;
        public const int TechnologyAllStatusScannerCalculatingAclFlags = 153;
        public const int TechnologyAllStatusScannerPublishing = 154;
        public const int TechnologyAllStatusScannerImportingResources = 155;
        public const int TechnologyAllStatusScannerRescanTitle = 156;
        public const int TechnologyAllStatusScannerRescanDescription = 157;
        public const int TechnologyAllStatusScannerFinishedSummary = 158;
        public const int TechnologyAllStatusScannerQuery = 159;
        /// <summary>
        /// At 160 to 169, analysis has execution and finished texts, modification at 164 has only
        /// an execution text, review has execution and finished at 165 and 166, and preparation has
        /// execution, finished and failed at 167 to 169.
        /// </summary>
        public const int TechnologyAllStatusAnalysisExecution = 160;
        public const int TechnologyAllStatusAnalysisFinished = 161;
        public const int TechnologyAllStatusScannerAccountsExecution = 162;
        public const int TechnologyAllStatusScannerAccountsFinished = 163;
        public const int TechnologyAllStatusModificationExecution = 164;
        public const int TechnologyAllStatusReviewExecution = 165;
        public const int TechnologyAllStatusReviewFinished = 166;
        public const int TechnologyAllStatusPrepareModificationExecution = 167;
        public const int TechnologyAllStatusPrepareModificationFinished = 168;
        public const int TechnologyAllStatusPrepareModificationFailed = 169;
        /// <summary>
        /// The report generator's Name and Description at 170 and 171 sit inside the status band.
        /// Its status steps use 172 and 173, then jump to 176 to 179, so 174 and 175 are unassigned
        /// here.
        /// </summary>
        public const int TechnologyAllReportGeneratorName = 170;
        public const int TechnologyAllReportGeneratorDescription = 171;
        public const int TechnologyAllStatusReportGeneratorCalculatingData = 172;
        public const int TechnologyAllStatusReportGeneratorGeneratingDocument = 173;
        public const int TechnologyAllStatusReportGeneratorSavingDocument = 176;
        public const int TechnologyAllStatusReportGeneratorFinished = 177;
        public const int TechnologyAllStatusReportGeneratorFailedNoData = 178;
        public const int TechnologyAllStatusReportGeneratorFailedException = 179;

        /// <summary>
        /// Shared access-right category names use 180 to 186, with no gap before the next group.
        /// </summary>
        public const int TechnologyAllAccessRightCategoryFullControlName = 180;
        public const int TechnologyAllAccessRightCategoryModifyName = 181;
        public const int TechnologyAllAccessRightCategoryReadAndExecuteName = 182;
        public const int TechnologyAllAccessRightCategoryReadOnlyName = 183;
        public const int TechnologyAllAccessRightCategoryWriteOnlyName = 184;
        public const int TechnologyAllAccessRightCategoryListName = 185;
        public const int TechnologyAllAccessRightCategorySpecialName = 186;

        /// <summary>
        /// Restricted modify and restricted list carry the All infix like the group above. 189 to
        /// 193 carry the Ad infix, and together they fill the range up to 193.
        /// </summary>
        public const int TechnologyAllAccessRightCategoryRestrictedModifyName = 187;
        public const int TechnologyAllAccessRightCategoryRestrictedListName = 188;
        public const int TechnologyAdAccessRightCategoryReadWritePropertyName = 189;
        public const int TechnologyAdAccessRightCategoryReadWritePropertyExtentedName = 190;
        public const int TechnologyAdAccessRightCategoryCreateDeleteChildElementsName = 191;
        public const int TechnologyAdAccessRightCategoryCreateDeleteListChildElementsName = 192;
        public const int TechnologyAdAccessRightCategoryReadControlAndPropertyName = 193;

        /// <summary>
        /// These Ad access-right names use 120 to 128, which lies inside the analyzer band at the
        /// top of the class, even though they are declared here. When choosing a new number, check
        /// the whole class, not only the nearby lines.
        /// </summary>
        public const int TechnologyAdAccessRightDeleteTreeName = 120;
        public const int TechnologyAdAccessRightListObjectName = 121;
        public const int TechnologyAdAccessRightExtendedRightName = 122;
        public const int TechnologyAdAccessRightRightDeleteName = 123;
        public const int TechnologyAdAccessRightReadControlName = 124;
        public const int TechnologyAdAccessRightWriteDACLName = 125;
        public const int TechnologyAdAccessRightWriteOwnerName = 126;
        public const int TechnologyAdAccessRightSynchronizeName = 127;
        public const int TechnologyAdAccessRightAccessSystemSecurityName = 128;

        /// <summary>
        /// The other Ad access-right names resume at 194 and end at 199, so every number from 180
        /// to 199 is used.
        /// </summary>
        public const int TechnologyAdAccessRightCreateChildName = 194;
        public const int TechnologyAdAccessRightDeleteChildName = 195;
        public const int TechnologyAdAccessRightListChildrenName = 196;
        public const int TechnologyAdAccessRightSelfName = 197;
        public const int TechnologyAdAccessRightReadPropertyName = 198;
        public const int TechnologyAdAccessRightWritePropertyName = 199;

        /// <summary>
        /// Object actions use 540 to 542, and change and script actions use 550 to 555, which
        /// leaves 543 to 549 free between them.
        /// </summary>
        public const int TechnologyModifyActionCreateObject = 540;
        public const int TechnologyModifyActionDeleteObject = 541;
        public const int TechnologyModifyActionMoveObject = 542;

        public const int TechnologyModifyActionChangeGroupMembers = 550;
        public const int TechnologyModifyActionChangeObjectProperties = 551;
        public const int TechnologyModifyActionChangeObjectAcl = 552;
        public const int TechnologyModifyActionChangeObjectAclInheritance = 553;
        public const int TechnologyModifyActionExecuteScriptCode = 554;
        public const int TechnologyModifyActionExecuteScript = 555;

        /// <summary>
        /// Auto clean-up options come in pairs: an even number for the label and the next odd
        /// number for its Description. All uses 560 and 561, then each Top variant from Top1000 to
        /// Top500000 takes one pair, ending at 576 and 577. Nothing in this class reads the number
        /// inside a name such as Top1000; it is only part of the identifier.
        /// </summary>
        public const int TechnologyAutoCleanUpAll = 560;
        public const int TechnologyAutoCleanUpAllDescription = 561;
        public const int TechnologyAutoCleanUpTop1000 = 562;
        public const int TechnologyAutoCleanUpTop1000Description = 563;
        public const int TechnologyAutoCleanUpTop5000 = 564; 
        public const int TechnologyAutoCleanUpTop5000Description = 565;
        public const int TechnologyAutoCleanUpTop10000 = 566;
        public const int TechnologyAutoCleanUpTop10000Description = 567;
        public const int TechnologyAutoCleanUpTop20000 = 568;
        public const int TechnologyAutoCleanUpTop20000Description = 569;
        public const int TechnologyAutoCleanUpTop50000 = 570;
        public const int TechnologyAutoCleanUpTop50000Description = 571;
        public const int TechnologyAutoCleanUpTop100000 = 572;
        public const int TechnologyAutoCleanUpTop100000Description = 573;
        public const int TechnologyAutoCleanUpTop200000 = 574;
        public const int TechnologyAutoCleanUpTop200000Description = 575;
        public const int TechnologyAutoCleanUpTop500000 = 576;
        public const int TechnologyAutoCleanUpTop500000Description = 577;

        /// <summary>
        /// Account analysis progress messages start at 6000. Calculation start, progress and the
        /// storing of moved accounts use 6000 to 6002.
        /// </summary>
        public const int TechnologyAllAnalyzerAccountsCalculationStart = 6000;
        public const int TechnologyAllAnalyzerAccountsCalculationProgress = 6001;
        public const int TechnologyAllAnalyzerAccountsStoringMovedAccounts = 6002;

        /// <summary>
        /// Detecting and analyzing removed accounts continue directly at 6003 to 6007. 6008 and
        /// 6009 are unused, and relation messages begin at 6010.
        /// </summary>
        public const int TechnologyAllAnalyzerAccountsDetectingRemovedAccountsStart = 6003;
        public const int TechnologyAllAnalyzerAccountsDetectingRemovedAccountsProgress = 6004;
        public const int TechnologyAllAnalyzerAccountsDetectingRemovedAccountsResult = 6005;
        public const int TechnologyAllAnalyzerAccountsAnalyzingRemovedAccountsProgress = 6006;
        public const int TechnologyAllAnalyzerAccountsAnalyzingRemovedAccountsResult = 6007;

        /// <summary>
        /// Relation messages use 6010 to 6014: calculate and inherit first, then read progress,
        /// save progress and the save result.
        /// </summary>
        public const int TechnologyAllAnalyzerAccountsCalculateRelations = 6010;
        public const int TechnologyAllAnalyzerAccountsInheritAccounts = 6011;
        public const int TechnologyAllAnalyzerAccountsRelationReadProgress = 6012;
        public const int TechnologyAllAnalyzerAccountsRelationSaveProgress = 6013;
        public const int TechnologyAllAnalyzerAccountsRelationSaveResult = 6014;

        /// <summary>
        /// From 6020, most analyzers get a block of ten that opens with Name, Description and
        /// Explanation, as in 6020 to 6022, 6030 to 6032 and 6040 to 6042.
        /// </summary>
        public const int TechnologyAllAnalyzerUnwantedAccountReferenceName = 6020;
        public const int TechnologyAllAnalyzerUnwantedAccountReferenceDescription = 6021;
        public const int TechnologyAllAnalyzerUnwantedAccountReferenceExplanation = 6022;

        public const int TechnologyAllAnalyzerBrokenAclInheritanceName = 6030;
        public const int TechnologyAllAnalyzerBrokenAclInheritanceDescription = 6031;
        public const int TechnologyAllAnalyzerBrokenAclInheritanceExplanation = 6032;

        public const int TechnologyAllAnalyzerMinimumPermissionsName = 6040;
        public const int TechnologyAllAnalyzerMinimumPermissionsDescription = 6041;
        public const int TechnologyAllAnalyzerMinimumPermissionsExplanation = 6042;

        public const int TechnologyAllAnalyzerDirectUserAccessRightName = 6050;
        public const int TechnologyAllAnalyzerDirectUserAccessRightDescription = 6051;
        public const int TechnologyAllAnalyzerDirectUserAccessRightExplanation = 6052;
        /// <summary>
        /// Detailed explanations extend the 6050 block up to 6058. They are split by allowed or
        /// denied and by user, group or missing group.
        /// </summary>
        public const int TechnologyAllAnalyzerDirectUserAccessRightDetailedAllowedUserExplanation = 6053;
        public const int TechnologyAllAnalyzerDirectUserAccessRightDetailedDeniedUserExplanation = 6054;
        public const int TechnologyAllAnalyzerDirectUserAccessRightDetailedAllowedGroupExplanation = 6055;
        public const int TechnologyAllAnalyzerDirectUserAccessRightDetailedDeniedGroupExplanation = 6056;
        public const int TechnologyAllAnalyzerDirectUserAccessRightDetailedGroupMissingExplanation = 6057;
        public const int TechnologyAllAnalyzerDirectUserAccessRightDetailedDeniedGroupMissingExplanation = 6058;

        /// <summary>
        /// These redundant-permission details use 6070 to 6073 but are declared before the
        /// moved-object block at 6060 to 6065. By name they belong with the RedundantPermissions
        /// triple at 106 to 108 in the first band.
        /// </summary>
        public const int TechnologyAllAnalyzerRedundantPermissionsDetailedAllowedAccountExplanation = 6070;
        public const int TechnologyAllAnalyzerRedundantPermissionsDetailedDeniedAccountExplanation = 6071;
        public const int TechnologyAllAnalyzerRedundantPermissionsDetailedAllowedGroupExplanation = 6072;
        public const int TechnologyAllAnalyzerRedundantPermissionsDetailedDeniedGroupExplanation = 6073;

        public const int TechnologyAllAnalyzerMovedObjectName = 6060;
        public const int TechnologyAllAnalyzerMovedObjectDescription = 6061;
        public const int TechnologyAllAnalyzerMovedObjectExplanation = 6062;
        /// <summary>
        /// Three explanation variants, for an account missing in the parent, the child, or both,
        /// extend the moved-object triple at 6063 to 6065.
        /// </summary>
        public const int TechnologyAllAnalyzerMovedObjectExplanationAccountMissingInParent = 6063;
        public const int TechnologyAllAnalyzerMovedObjectExplanationAccountMissingInChild = 6064;
        public const int TechnologyAllAnalyzerMovedObjectExplanationAccountMissingInParentAndChild = 6065;

        /// <summary>
        /// List access-right texts start at 6204, not at a round block start. 6206 to 6211 cover
        /// the hint, the problem texts and the explanation. 6212 to 6215 are skipped before the two
        /// detected-group explanations at 6216 and 6217.
        /// </summary>
        public const int TechnologyAllAnalyzerListAccessRightsName = 6204;
        public const int TechnologyAllAnalyzerListAccessRightsDescription = 6205;
        public const int TechnologyAllAnalyzerListAccessRightsRedundantListGroupsHint = 6206;
        public const int TechnologyAllAnalyzerListAccessRightsMissingListGroup = 6207;
        public const int TechnologyAllAnalyzerListAccessRightsTooManyListGroups = 6208;
        public const int TechnologyAllAnalyzerListAccessRightsMissingListGroupMember = 6209;
        public const int TechnologyAllAnalyzerListAccessRightsListGroupMemberNotRequired = 6210;
        public const int TechnologyAllAnalyzerListAccessRightsExplanation = 6211;
        public const int TechnologyAllAnalyzerListAccessRightsContentListGroupDetectedExplanation = 6216;
        public const int TechnologyAllAnalyzerListAccessRightsDenyListGroupDetectedExplanation = 6217;

        /// <summary>
        /// Share analyzers use one continuous run from 6230 to 6244. The open-share analyzer has
        /// six entries. The inherited-ACL, everyone-full-control and custom-share analyzers have
        /// three each: a Name, a Description and one message.
        /// </summary>
        public const int TechnologyFsAnalyzerShareOpenShareName = 6230;
        public const int TechnologyFsAnalyzerShareOpenShareDescription = 6231;
        public const int TechnologyFsAnalyzerShareOpenShareIndirectNtfsAccessRightInheritedAcl = 6232;
        public const int TechnologyFsAnalyzerShareOpenShareIndirectNtfsAccessRightInheritedAce = 6233;
        public const int TechnologyFsAnalyzerShareOpenShareIndirectNtfsAccessRight = 6234;
        public const int TechnologyFsAnalyzerShareOpenShareRemoveAce = 6235;

        public const int TechnologyFsAnalyzerShareInheritedAclName = 6236;
        public const int TechnologyFsAnalyzerShareInheritedAclDescription = 6237;
        public const int TechnologyFsAnalyzerShareInheritedAcl = 6238;

        public const int TechnologyFsAnalyzerShareEveryoneFullControlShareName = 6239;
        public const int TechnologyFsAnalyzerShareEveryoneFullControlShareDescription = 6240;
        public const int TechnologyFsAnalyzerShareEveryoneFullControlShare = 6241;

        public const int TechnologyFsAnalyzerShareCustomShareName = 6242;
        public const int TechnologyFsAnalyzerShareCustomShareDescription = 6243;
        public const int TechnologyFsAnalyzerShareCustomShare = 6244;


        /// <summary>
        /// Ad analyzers run from 6250 to 6287. The first seven blocks of three, 6250 to 6270, give
        /// each analyzer a Name, a Description and a hint.
        /// </summary>
        public const int TechnologyAdAnalyzerComputerInactiveName = 6250;
        public const int TechnologyAdAnalyzerComputerInactiveDescription = 6251;
        public const int TechnologyAdAnalyzerComputerInactiveHintOnlyLastLogon = 6252;

        public const int TechnologyAdAnalyzerGroupWithoutDescriptionName = 6253;
        public const int TechnologyAdAnalyzerGroupWithoutDescriptionDescription = 6254;
        public const int TechnologyAdAnalyzerGroupWithoutDescriptionHint = 6255;

        public const int TechnologyAdAnalyzerEmptyGroupName = 6256;
        public const int TechnologyAdAnalyzerEmptyGroupDescription = 6257;
        public const int TechnologyAdAnalyzerEmptyGroupHint = 6258;

        public const int TechnologyAdAnalyzerUserPasswordAgeName = 6259;
        public const int TechnologyAdAnalyzerUserPasswordAgeDescription = 6260;
        public const int TechnologyAdAnalyzerUserPasswordAgeHintFixedAge = 6261;

        public const int TechnologyAdAnalyzerPasswordNeverExpireName = 6262;
        public const int TechnologyAdAnalyzerPasswordNeverExpireDescription = 6263;
        public const int TechnologyAdAnalyzerPasswordNeverExpireHint = 6264;

        public const int TechnologyAdAnalyzerUserInactiveName = 6265;
        public const int TechnologyAdAnalyzerUserInactiveDescription = 6266;
        public const int TechnologyAdAnalyzerUserInactiveHintOnlyLastLogon = 6267;

        public const int TechnologyAdAnalyzerUserDeactivatedName = 6268;

        public const int TechnologyAdAnalyzerUserDeactivatedDescription = 6269;

        public const int TechnologyAdAnalyzerUserDeactivatedHint = 6270;

        /// <summary>
        /// From here on, declaration order no longer follows the numbers. The deactivated-user
        /// explanation, configuration description and label use 6279 to 6281, while 6271 to 6278
        /// are declared below them.
        /// </summary>
        public const int TechnologyAdAnalyzerUserDeactivatedExplanation = 6279;

        public const int TechnologyAdAnalyzerUserDeactivatedConfigurationDescription = 6280;
        public const int TechnologyAdAnalyzerUserDeactivatedLabel = 6281;

        public const int TechnologyAdAnalyzerRiskAssessmentAccountsGroupLabel = 6272;

        public const int TechnologyAdAnalyzerRiskAssessmentAccountsGroupDescription = 6273;

        /// <summary>
        /// 6271, the general inactive-user hint, is declared after 6272 and 6273. The other hints
        /// and day labels pair up as 6271 with 6274 for users, 6275 and 6276 for computers, and
        /// 6277 and 6278 for password age.
        /// </summary>
        public const int TechnologyAdAnalyzerUserInactiveHint = 6271;

        public const int TechnologyAdAnalyzerUserInactiveDaysLabel = 6274;

        public const int TechnologyAdAnalyzerComputerInactiveHint = 6275;

        public const int TechnologyAdAnalyzerComputerInactiveDaysLabel = 6276;

        public const int TechnologyAdAnalyzerUserPasswordAgeHint = 6277;

        public const int TechnologyAdAnalyzerUserPasswordAgeDaysLabel = 6278;

        /// <summary>
        /// The Ad range ends with the inactive-for-X-days texts at 6282 and 6283 and the
        /// never-logged-in texts at 6284 to 6287.
        /// </summary>
        public const int TechnologyAdAnalyzerUserInactiveXDaysName = 6282;
        public const int TechnologyAdAnalyzerUserInactiveXDaysDescription = 6283;

        public const int TechnologyAdAnalyzerUserNeverLoggedInName = 6284;

        public const int TechnologyAdAnalyzerUserNeverLoggedInDescription = 6285;

        public const int TechnologyAdAnalyzerUserNeverLoggedInHintNeverLoggedIn = 6286;

        public const int TechnologyAdAnalyzerUserNeverLoggedInDaysLabel = 6287;

        /// <summary>
        /// Account scanner status steps use 6900 to 6904, away from the scanner status band. The
        /// execution and finished texts for account scans sit back at 162 and 163.
        /// </summary>
        public const int TechnologyAllStatusScannerAccountsQuery = 6900;
        public const int TechnologyAllStatusScannerAccountsPreparation = 6901;
        public const int TechnologyAllStatusScannerAccountsTest = 6902;
        public const int TechnologyAllStatusScannerAccountsSave = 6903;
        public const int TechnologyAllStatusScannerAccountsResult = 6904;


        /// <summary>
        /// Windows Server rights and privileges get one identifier each, 45 in total from 7000 to
        /// 7044. They are numbered in alphabetical order of the name suffix, so a new entry cannot
        /// keep that order without renumbering the ones after it.
        /// </summary>
        public const int TechnologyWindowsServerAccessCategoryAssignPrimaryTokenPrivilege = 7000;
        public const int TechnologyWindowsServerAccessCategoryAuditPrivilege = 7001;
        public const int TechnologyWindowsServerAccessCategoryBackupPrivilege = 7002;
        public const int TechnologyWindowsServerAccessCategoryBatchLogonRight = 7003;
        public const int TechnologyWindowsServerAccessCategoryChangeNotifyPrivilege = 7004;
        public const int TechnologyWindowsServerAccessCategoryCreateGlobalPrivilege = 7005;
        public const int TechnologyWindowsServerAccessCategoryCreatePagefilePrivilege = 7006;
        public const int TechnologyWindowsServerAccessCategoryCreatePermanentPrivilege = 7007;
        public const int TechnologyWindowsServerAccessCategoryCreateSymbolicLinkPrivilege = 7008;
        public const int TechnologyWindowsServerAccessCategoryCreateTokenPrivilege = 7009;
        public const int TechnologyWindowsServerAccessCategoryDebugPrivilege = 7010;
        public const int TechnologyWindowsServerAccessCategoryDelegateSessionUserImpersonatePrivilege = 7011;
        public const int TechnologyWindowsServerAccessCategoryDenyBatchLogonRight = 7012;
        public const int TechnologyWindowsServerAccessCategoryDenyInteractiveLogonRight = 7013;
        public const int TechnologyWindowsServerAccessCategoryDenyNetworkLogonRight = 7014;
        public const int TechnologyWindowsServerAccessCategoryDenyRemoteInteractiveLogonRight = 7015;
        public const int TechnologyWindowsServerAccessCategoryDenyServiceLogonRight = 7016;
        public const int TechnologyWindowsServerAccessCategoryEnableDelegationPrivilege = 7017;
        public const int TechnologyWindowsServerAccessCategoryImpersonatePrivilege = 7018;
        public const int TechnologyWindowsServerAccessCategoryIncreaseBasePriorityPrivilege = 7019;
        public const int TechnologyWindowsServerAccessCategoryIncreaseQuotaPrivilege = 7020;
        public const int TechnologyWindowsServerAccessCategoryIncreaseWorkingSetPrivilege = 7021;
        public const int TechnologyWindowsServerAccessCategoryInteractiveLogonRight = 7022;
        public const int TechnologyWindowsServerAccessCategoryLoadDriverPrivilege = 7023;
        public const int TechnologyWindowsServerAccessCategoryLockMemoryPrivilege = 7024;
        public const int TechnologyWindowsServerAccessCategoryMachineAccountPrivilege = 7025;
        public const int TechnologyWindowsServerAccessCategoryManageVolumePrivilege = 7026;
        public const int TechnologyWindowsServerAccessCategoryNetworkLogonRight = 7027;
        public const int TechnologyWindowsServerAccessCategoryProfileSingleProcessPrivilege = 7028;
        public const int TechnologyWindowsServerAccessCategoryRelabelPrivilege = 7029;
        public const int TechnologyWindowsServerAccessCategoryRemoteInteractiveLogonRight = 7030;
        public const int TechnologyWindowsServerAccessCategoryRemoteShutdownPrivilege = 7031;
        public const int TechnologyWindowsServerAccessCategoryRestorePrivilege = 7032;
        public const int TechnologyWindowsServerAccessCategorySecurityPrivilege = 7033;
        public const int TechnologyWindowsServerAccessCategoryServiceLogonRight = 7034;
        public const int TechnologyWindowsServerAccessCategoryShutdownPrivilege = 7035;
        public const int TechnologyWindowsServerAccessCategorySyncAgentPrivilege = 7036;
        public const int TechnologyWindowsServerAccessCategorySystemEnvironmentPrivilege = 7037;
        public const int TechnologyWindowsServerAccessCategorySystemProfilePrivilege = 7038;
        public const int TechnologyWindowsServerAccessCategorySystemtimePrivilege = 7039;
        public const int TechnologyWindowsServerAccessCategoryTakeOwnershipPrivilege = 7040;
        public const int TechnologyWindowsServerAccessCategoryTcbPrivilege = 7041;
        public const int TechnologyWindowsServerAccessCategoryTimeZonePrivilege = 7042;
        public const int TechnologyWindowsServerAccessCategoryTrustedCredManAccessPrivilege = 7043;
        public const int TechnologyWindowsServerAccessCategoryUndockPrivilege = 7044;


        /// <summary>
        /// EntraId identifiers start at 8000. 8000 to 8019 are short operation names such as
        /// Create, Delete, Enable and Disable, and the analyzer texts follow from 8020 in one
        /// continuous run to 8078.
        /// </summary>
        public const int TechnologyEntraIdAssignLicense = 8000;
        public const int TechnologyEntraIdDelete = 8001;
        public const int TechnologyEntraIdCreate = 8002;
        public const int TechnologyEntraIdRestore = 8003;
        public const int TechnologyEntraIdEnable = 8004;
        public const int TechnologyEntraIdDisable = 8005;
        public const int TechnologyEntraIdInviteGuest = 8006;
        public const int TechnologyEntraIdCreateAsOwner = 8007;
        public const int TechnologyEntraIdConvertExternalToInternalMemberUser = 8008;
        public const int TechnologyEntraIdInvalidateAllRefreshTokens = 8009;
        public const int TechnologyEntraIdReprocessLicenseAssignment = 8010;
        public const int TechnologyEntraIdGetPasswordSingleSignOnCredentials = 8011;
        public const int TechnologyEntraIdManagePasswordSingleSignOnCredentials = 8012;
        public const int TechnologyEntraIdManage = 8013;
        public const int TechnologyEntraIdActivateServicePlan = 8014;
        public const int TechnologyEntraIdCustom = 8015;
        public const int TechnologyEntraIdManagePermissionGrantsForAllMicrosoftApplicationAdmin = 8016;
        public const int TechnologyEntraIdManagePermissionGrantsForAllMicrosoftCompanyAdmin = 8017;
        public const int TechnologyEntraIdChangePassword = 8018;
        public const int TechnologyEntraIdOwner = 8019;
        /// <summary>
        /// One analyzer's entries are not always next to each other. The guest-user inactive texts
        /// use 8020 to 8024 plus a second hint at 8070. The expiring-password texts at 8027 to 8030
        /// get their actions at 8065 and 8067.
        /// </summary>
        public const int TechnologyEntraIdAnalyzerGuestUserInactiveName = 8020;
        public const int TechnologyEntraIdAnalyzerGuestUserInactiveDescription = 8021;
        public const int TechnologyEntraIdAnalyzerGuestUserInactiveHintOnlyLastLogon = 8022;
        public const int TechnologyEntraIdAnalyzerGuestUserInactiveDaysLabel = 8023;
        public const int TechnologyEntraIdAnalyzerGuestUserInactiveHint = 8024;
        /// <summary>
        /// The risk assessment group label and description at 8025 and 8026 have the same suffixes
        /// as the Ad ones at 6272 and 6273.
        /// </summary>
        public const int TechnologyEntraIdAnalyzerRiskAssessmentAccountsGroupLabel = 8025;
        public const int TechnologyEntraIdAnalyzerRiskAssessmentAccountsGroupDescription = 8026;
        public const int TechnologyEntraIdAnalyzerApplicationExpiringPasswordName = 8027;
        public const int TechnologyEntraIdAnalyzerApplicationExpiringPasswordDescription = 8028;
        public const int TechnologyEntraIdAnalyzerApplicationExpiringPasswordDaysLabel = 8029;
        public const int TechnologyEntraIdAnalyzerApplicationExpiringPasswordHint = 8030;
        /// <summary>
        /// The online-only user analyzer has Name, Description and Hint at 8031 to 8033, and its
        /// inactive variant adds Name, Description and a days label at 8034 to 8036.
        /// </summary>
        public const int TechnologyEntraIdAnalyzerUserOnlineOnlyName = 8031;
        public const int TechnologyEntraIdAnalyzerUserOnlineOnlyDescription = 8032;
        public const int TechnologyEntraIdAnalyzerUserOnlineOnlyHint = 8033;
        public const int TechnologyEntraIdAnalyzerUserOnlineOnlyInactiveName = 8034;
        public const int TechnologyEntraIdAnalyzerUserOnlineOnlyInactiveDescription = 8035;
        public const int TechnologyEntraIdAnalyzerUserOnlineOnlyInactiveDaysLabel = 8036;
        public const int TechnologyEntraIdAnalyzerGlobalAdminRoleMembersName = 8037;
        public const int TechnologyEntraIdAnalyzerGlobalAdminRoleMembersDescription = 8038;
        public const int TechnologyEntraIdAnalyzerGlobalAdminRoleMembersAllowedMembersLabel = 8039;
        public const int TechnologyEntraIdAnalyzerGlobalAdminRoleMembersHint = 8040;
        public const int TechnologyEntraIdAnalyzerGlobalAdminRoleMembersAllowedMembersDescription = 8041;
        /// <summary>
        /// The roles best-practices texts span 8042 to 8060. They open with Name and Description,
        /// then labels, one description and hints for the individual checks from 8044 to 8052. They
        /// end with a Name and Description for each of four parts: privileged, global admin, role
        /// groups and cloud native.
        /// </summary>
        public const int TechnologyEntraIdAnalyzerRolesBestPracticesName = 8042;
        public const int TechnologyEntraIdAnalyzerRolesBestPracticesDescription = 8043;
        public const int TechnologyEntraIdAnalyzerRolesBestPracticesAllowedAdminCountLabel = 8044;
        public const int TechnologyEntraIdAnalyzerRolesBestPracticesAllowedAdminCountDescription = 8045;
        public const int TechnologyEntraIdAnalyzerRolesBestPracticesGlobalAdminsHint = 8046;
        public const int TechnologyEntraIdAnalyzerRolesBestPracticesAllowedPrivilegedAssignmentsLabel = 8047;
        public const int TechnologyEntraIdAnalyzerRolesBestPracticesPrivilegedAssignmentsHint = 8048;
        public const int TechnologyEntraIdAnalyzerRolesBestPracticesOnlyUseGroupsForRoleAssignmentsLabel = 8049;
        public const int TechnologyEntraIdAnalyzerRolesBestPracticesOnlyUseGroupsForRoleAssignmentsHint = 8050;
        public const int TechnologyEntraIdAnalyzerRolesBestPracticesOnpremAccountsRoleAssignmentsCountLabel = 8051;
        public const int TechnologyEntraIdAnalyzerRolesBestPracticesOnpremAccountsRoleAssignmentsCountHint = 8052;
        public const int TechnologyEntraIdAnalyzerRolesBestPracticesPrivilegedName = 8053;
        public const int TechnologyEntraIdAnalyzerRolesBestPracticesPrivilegedDescription = 8054;
        public const int TechnologyEntraIdAnalyzerRolesBestPracticesGlobalAdminName = 8055;
        public const int TechnologyEntraIdAnalyzerRolesBestPracticesGlobalAdminDescription = 8056;
        public const int TechnologyEntraIdAnalyzerRolesBestPracticesRoleGroupsName = 8057;
        public const int TechnologyEntraIdAnalyzerRolesBestPracticesRoleGroupsDescription = 8058;
        public const int TechnologyEntraIdAnalyzerRolesBestPracticesCloudNativeName = 8059;
        public const int TechnologyEntraIdAnalyzerRolesBestPracticesCloudNativeDescription = 8060;
        public const int TechnologyEntraIdAnalyzerApplicationInactiveName = 8061;
        public const int TechnologyEntraIdAnalyzerApplicationInactiveDescription = 8062;
        public const int TechnologyEntraIdAnalyzerApplicationInactiveDaysLabel = 8063;
        public const int TechnologyEntraIdAnalyzerApplicationInactiveHint = 8064;
        public const int TechnologyEntraIdAnalyzerApplicationExpiringPasswordAction = 8065;
        public const int TechnologyEntraIdAnalyzerApplicationInactiveHintTwo = 8066;
        public const int TechnologyEntraIdAnalyzerApplicationExpiringPasswordActionTwo = 8067;
        public const int TechnologyEntraIdAnalyzerApplicationInactiveCheckNeverLoggedInLabel = 8068;
        public const int TechnologyEntraIdAnalyzerApplicationInactiveNeverLoggedInDaysLabel = 8069;
        public const int TechnologyEntraIdAnalyzerGuestUserInactiveHintTwo = 8070;
        public const int TechnologyEntraIdAnalyzerSubscriptionExpiringName = 8071;
        public const int TechnologyEntraIdAnalyzerSubscriptionExpiringDescription = 8072;
        public const int TechnologyEntraIdAnalyzerSubscriptionExpiringDaysLabel = 8073;
        public const int TechnologyEntraIdAnalyzerSubscriptionExpiringHint = 8074;
        public const int TechnologyEntraIdAnalyzerUserOnPremInactiveName = 8075;
        public const int TechnologyEntraIdAnalyzerUserOnPremInactiveDescription = 8076;
        public const int TechnologyEntraIdAnalyzerUserOnPremInactiveDaysLabel = 8077;
        public const int TechnologyEntraIdAnalyzerUserOnPremInactiveHintOne = 8078;

        /// <summary>
        /// Exception texts sit far above the other bands, at 90000 and 90200.
        /// </summary>
        public const int TechnologyExceptionLicenseMaxActionCountExceeded = 90000;
        public const int TechnologyExceptionReportOutOfMemory = 90200;

        /// <summary>
        /// Modification result codes: 91000 is success, 91001 to 91003 are specific failures, 91200
        /// is a script execution error and 91999 is the unspecific error. New specific codes fit
        /// between 91004 and 91199 without reaching the other two.
        /// </summary>
        public const int TechnologyModifyResultCodeSuccess = 91000;
        public const int TechnologyModifyResultCodeUserNameOrPasswordIncorrect = 91001;
        public const int TechnologyModifyResultCodeAccessDenied = 91002;
        public const int TechnologyModifyResultCodeUriNotFound = 91003;
        public const int TechnologyModifyResultCodeScriptExecutionError = 91200;
        public const int TechnologyModifyResultCodeUnspecificError = 91999;

        /// <summary>
        /// Resource analysis progress texts come in four variants from two choices, with or without
        /// analyzer status and with or without results: 95000 has both, 95001 has results only,
        /// 95002 has status only, and 95003 has neither.
        /// </summary>
        public const int TechnologySystemResourceAnalysisProgressWithAnalyzerStatusWithResults = 95000;
        public const int TechnologySystemResourceAnalysisProgressNoAnalyzerStatusWithResults = 95001;
        public const int TechnologySystemResourceAnalysisProgressWithAnalyzerStatusNoResults = 95002;
        public const int TechnologySystemResourceAnalysisProgressNoAnalyzerStatusNoResults = 95003;

        /// <summary>
        /// Result texts repeat the same four variants in the same order. Each result identifier is
        /// its progress identifier plus 100; for example, 95002 matches 95102.
        /// </summary>
        public const int TechnologySystemResourceAnalysisResultWithAnalyzerStatusWithResults = 95100;
        public const int TechnologySystemResourceAnalysisResultNoAnalyzerStatusWithResults = 95101;
        public const int TechnologySystemResourceAnalysisResultWithAnalyzerStatusNoResults = 95102;
        public const int TechnologySystemResourceAnalysisResultNoAnalyzerStatusNoResults = 95103;

        /// <summary>
        /// Holds the texts this module contributes, keyed first by an int and then by a string. The
        /// field is readonly, so it can only be assigned in a constructor or field initializer.
        /// Load hands this same dictionary instance to the registry by reference.
        /// </summary>
        private readonly Dictionary<int, Dictionary<string, string>>
                moduleLanguageStrings;

        /// <summary>
        /// Marked for injection at RunLevel.Load. Load uses it with no null check, so if it is
        /// still null when Load runs, the call throws a NullReferenceException.
        /// </summary>
        [InjectedService(RunLevel.Load)]
        private ILanguageStrings languageStrings;

        /// <summary>
        /// Overrides the service load step: it runs the base load first and then registers this
        /// module's texts with the injected registry in a single call.
        /// </summary>
        protected override void Load()
        {
            // The base step runs before registration, so whatever the base Load sets up is
            // complete before moduleLanguageStrings is handed over. Moving this call below the
            // registration would reverse that order.
            base.Load();

            // Passes the whole dictionary in one call. Nothing here checks it, so if
            // moduleLanguageStrings is null at this point, null is what the registry receives.
            languageStrings.RegisterLanguageStrings(moduleLanguageStrings);
        }
    }
}
