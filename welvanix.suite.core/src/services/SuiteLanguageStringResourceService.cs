/*
 * Builds one fixed table of interface texts and registers it with a shared language-string
 * service. Public const ints name the text ids. The constructor fills a dictionary keyed by id,
 * whose values are dictionaries keyed by culture name that hold the text. Load calls the base Load
 * and then passes that whole table in one call to the injected ILanguageStrings field. The table
 * is the class's only data: it is built once at construction, and this class does not change it
 * afterwards. The class has no lookup method of its own; the ids are public so other code can name
 * the same entries.
 */
using welvanix.core.framework.constants.services;
using welvanix.core.framework.attributes;
using welvanix.core.framework.interfaces.localization;

using System.Collections.Generic;

namespace welvanix.suite.core.services
{
    /// <summary>
    /// Sealed service that owns this module's interface texts and hands them to the shared
    /// language-string service when it loads. Each entry maps a numeric id to a table of culture
    /// name to text, and every entry carries the same three cultures: en-US, en-GB and de-DE.
    /// </summary>
    public sealed class SuiteLanguageStringResourceService : welvanix.core.framework.services.Service
    {
        #region language string ids
        /// <summary>
        /// Ids are public const ints, so callers in other assemblies compile the number into their
        /// own code. If you change a value here, rebuild every consumer, or they will keep looking
        /// up the old number. Keep each id unique. The table below is built with a collection
        /// initializer, so a repeated id makes Dictionary.Add throw ArgumentException in the
        /// constructor and the service is never created.
        /// </summary>
        public const int SuiteNoUriSpecified = 200;
        /// <summary>
        /// Paired with 200. Id 200 covers a URI that was not given at all, and 201 covers one that
        /// was given but is not valid. Neither text has a placeholder, so both are shown exactly as
        /// stored.
        /// </summary>
        public const int SuiteInvalidUri = 201;
        /// <summary>
        /// The text names two accepted forms, a fully qualified domain name or an LDAP path. The
        /// message therefore covers the case where both are absent, not a wrong format. No
        /// placeholder.
        /// </summary>
        public const int SuiteEdisFqdnEmpty = 202;
        /// <summary>
        /// This is the error counterpart of the export file name label at 303. Ids 204 to 210 come
        /// after this entry and have no entry in this table, so looking them up here finds nothing.
        /// </summary>
        public const int SuiteEdisNoJsonExportFileName = 203;
        /// <summary>
        /// Starts the next group of validation ids at 211. The text refers to an owner SID as a
        /// whole and has no placeholder, so the rejected value does not appear in the message.
        /// </summary>
        public const int SuiteTeusInvalidOwnerSid = 211;
        /// <summary>
        /// Unlike most texts in this block, this one ends with no punctuation in any of the three
        /// cultures. No placeholder.
        /// </summary>
        public const int SuiteTeusInvalidUserName = 212;
        /// <summary>
        /// Each culture has one placeholder, {0}, inside parentheses at the end. With "S-1-0" as
        /// the argument, the en-US text reads "No valid owner specified! (S-1-0)". If this text
        /// goes through string.Format with no argument, it throws FormatException.
        /// </summary>
        public const int SuiteTeusInvalidOwner = 213;
        /// <summary>
        /// Paired with 215. These two cover missing credentials, and their wording matches the
        /// account name and password labels at 323 and 343. No placeholder.
        /// </summary>
        public const int SuiteNoAccountNameSpecified = 214;
        /// <summary>
        /// Covers the password half of the credential pair that 214 starts. The matching field
        /// labels are 324 and 344. No placeholder.
        /// </summary>
        public const int SuiteNoAccountPasswordSpecified = 215;
        /// <summary>
        /// Ids 216 and 217 have no entry, so this one follows 215 after a gap of two. The text is
        /// plural and refers to all entry points together. No placeholder.
        /// </summary>
        public const int SuiteNoResourceEntryPointsSpecified = 218;
        /// <summary>
        /// Paired with 220. This id is for an allowed-owner list with nothing in it, and 220 is for
        /// entries that are present but cannot be resolved. The en-US and en-GB texts have no
        /// closing punctuation.
        /// </summary>
        public const int SuiteAllowedOwnerEmpty = 219;
        /// <summary>
        /// The one placeholder, {0}, follows a colon. It is meant for the unresolvable names as a
        /// single string, so any joining of several names into that string happens before
        /// formatting.
        /// </summary>
        public const int SuiteAllowedOwnerNotResolvable = 220;
        /// <summary>
        /// This is a display label, "Default owner", not an error message, even though it sits
        /// among the validation ids. No placeholder.
        /// </summary>
        public const int SuiteAllDefaultOwner = 221;
        /// <summary>
        /// The German text calls the operation "Bereinigung", the same word used by the
        /// modification labels from 486 onward. The comment field it refers to is labelled by 488.
        /// </summary>
        public const int SuiteModificationCommentMissing = 222;
        /// <summary>
        /// Built like 220: one placeholder, {0}, after a colon, holding the unresolvable unwanted
        /// accounts. The matching list label is at 402.
        /// </summary>
        public const int SuiteUnwantedAccountReferenceNotResolvable = 223;
        /// <summary>
        /// Last id of this validation block. Same form as 223, with one placeholder, {0}, for the
        /// unresolvable user accounts. The next block continues directly at 225.
        /// </summary>
        public const int SuiteUserAccountReferenceNotResolvable = 224;

        /// <summary>
        /// Validation messages for entered values continue here from 225, directly after the block
        /// above. Texts 234 and 235 take one placeholder, {0}, for the list-length limit.
        /// </summary>
        public const int SuiteNoAccountReferenceSpecified = 225;
        /// <summary>
        /// The text asks for exactly one access right. It goes with the required-access-right
        /// setting labelled at 408. No placeholder.
        /// </summary>
        public const int SuiteNoAccessRightSelected = 226;
        /// <summary>
        /// The text asks for at least one risk analyzer. It goes with the analyzer selection labels
        /// at 489 and 496. No placeholder.
        /// </summary>
        public const int SuiteNoAnalyzerSelected = 227;
        /// <summary>
        /// Unlike 2001, this text carries no placeholder, so the value entered and the limit do not
        /// appear in the message. Paired with 229.
        /// </summary>
        public const int SuiteIntegerValueMinError = 228;
        /// <summary>
        /// Upper-bound partner of 228. It has no placeholders, so it can be shown without
        /// formatting arguments. The detailed parameter version with the value and limit is 2002.
        /// </summary>
        public const int SuiteIntegerValueMaxError = 229;
        /// <summary>
        /// Covers a string that is too short. It has no placeholder, unlike 2003, which gives the
        /// actual length and the minimum.
        /// </summary>
        public const int SuiteStringValueMinError = 230;
        /// <summary>
        /// Upper-length partner of 230. The en-GB text ends with a full stop and en-US does not;
        /// nothing else differs between them. No placeholder.
        /// </summary>
        public const int SuiteStringValueMaxError = 231;
        /// <summary>
        /// The two English texts differ only in the case of the first letter, "String" against
        /// "string". The lookup keys stay "en-US" and "en-GB" exactly. No placeholder.
        /// </summary>
        public const int SuiteStringValueNotValidError = 232;
        /// <summary>
        /// This short form has no placeholders. The detailed form at 2000 takes the expected type
        /// and the configured type as {0} and {1}.
        /// </summary>
        public const int SuiteValueWrongDataTypeError = 233;
        /// <summary>
        /// {0} is the minimum list length. With 2, the en-US text reads "Specify at least 2
        /// account." The noun stays singular whatever number is passed in.
        /// </summary>
        public const int SuiteAccountReferencesMinListLengthError = 234;
        /// <summary>
        /// {0} is the maximum list length. With 10, the en-US text reads "Specify a maximum of 10
        /// accounts." This is the last id of the validation block; tool texts start at 300.
        /// </summary>
        public const int SuiteAccountReferencesMaxListLengthError = 235;

        /// <summary>
        /// Tool texts use bands of ten per tool (300, 310, 320, ...). Inside a band, the name is at
        /// +0 and the description at +1, and settings labels follow. Skipped numbers such as 346
        /// and 362 have no entry, so a lookup with one of them finds nothing in this table.
        /// </summary>
        public const int ToolsEdisName = 300;
        /// <summary>
        /// Description slot (+1) of the band that starts at 300. The name at 300 stores the same
        /// short text in all three cultures, and this entry gives the translated description.
        /// </summary>
        public const int ToolsEdisDescription = 301;
        /// <summary>
        /// First settings label of this band, at +2. The text is plural ("Paths"), which fits a
        /// setting that takes more than one LDAP path.
        /// </summary>
        public const int ToolsEdisConfigurationActiveDirectoryEntryPoint = 302;
        /// <summary>
        /// Settings label at +3. Its error counterpart is 203, which reports a missing JSON export
        /// file name. Ids 304 to 309 have no entry.
        /// </summary>
        public const int ToolsEdisConfigurationExportFileName = 303;
        /// <summary>
        /// Second band, at 310. As with 300, the name text is the same short string in all three
        /// cultures, so a culture switch does not change the displayed name.
        /// </summary>
        public const int ToolsEfisName = 310;
        /// <summary>
        /// Description slot (+1) of the 310 band. The English and German texts differ in wording
        /// but carry no placeholders.
        /// </summary>
        public const int ToolsEfisDescription = 311;
        /// <summary>
        /// The 310 band has only three entries, so 313 to 319 have no entry. The label text matches
        /// the one at 303 except for the data source named.
        /// </summary>
        public const int ToolsEfisConfigurationExportFileName = 312;
        /// <summary>
        /// The 320 band uses a full phrase as its name, not a short code, so the German name text
        /// differs from the English.
        /// </summary>
        public const int ToolsErbeName = 320;
        /// <summary>
        /// The longest text in this band. No placeholder and no braces, so it is safe to pass
        /// through string.Format as it stands.
        /// </summary>
        public const int ToolsErbeDescription = 321;
        /// <summary>
        /// The first of three entry-point labels (path, account, password) at +2 to +4. The 340
        /// band repeats the same layout at 342 to 344.
        /// </summary>
        public const int ToolsErbeConfigurationResourceEntryPointsPath = 322;
        /// <summary>
        /// Same texts in all three cultures as 343. Each is still its own entry, so changing one
        /// does not change the other.
        /// </summary>
        public const int ToolsErbeConfigurationResourceEntryPointsAccount = 323;
        /// <summary>
        /// Same texts as 344. It goes with the missing-password error at 215. Ids 325 to 329 have
        /// no entry.
        /// </summary>
        public const int ToolsErbeConfigurationResourceEntryPointsPassword = 324;
        /// <summary>
        /// The 330 band holds only a name and a description, so 332 to 339 have no entry.
        /// </summary>
        public const int ToolsLarsName = 330;
        /// <summary>
        /// The second and last entry of the 330 band. No placeholder.
        /// </summary>
        public const int ToolsLarsDescription = 331;
        /// <summary>
        /// Name of the 340 band. This band has the most settings of the bands from 300 to 390,
        /// running up to +9.
        /// </summary>
        public const int ToolsTeusName = 340;
        /// <summary>
        /// Description slot (+1) for the 340 band. Note that the German text speaks of orphaned
        /// account references, while the English speaks of authorization entries.
        /// </summary>
        public const int ToolsTeusDescription = 341;
        /// <summary>
        /// Same slot as 322 in the 320 band, but the text is "Scan path" rather than "UNC Path", so
        /// the two bands show different labels for the same setting position.
        /// </summary>
        public const int ToolsTeusConfigurationResourceEntryPointsPath = 342;
        /// <summary>
        /// Texts identical to 323. Both entries have to be edited if the wording of this label
        /// should change in both places.
        /// </summary>
        public const int ToolsTeusConfigurationResourceEntryPointsAccount = 343;
        /// <summary>
        /// Texts identical to 324. The missing-password error shown for this setting is 215, shared
        /// with the 320 band.
        /// </summary>
        public const int ToolsTeusConfigurationResourceEntryPointsPassword = 344;
        /// <summary>
        /// Setting label at +5. The wording describes detecting unresolved accounts in access
        /// control list entries, not removing them.
        /// </summary>
        public const int ToolsTeusConfigurationRemoveUnresolvedAceAccounts = 345;
        /// <summary>
        /// Setting label for subfolders. It stands beside 348, which covers documents; together
        /// they decide how far an owner change reaches.
        /// </summary>
        public const int ToolsTeusConfigurationModifyChildrenOwner = 347;
        /// <summary>
        /// Setting label for documents, next to the subfolder setting at 347. No placeholder.
        /// </summary>
        public const int ToolsTeusConfigurationModifyDocumentsOwner = 348;
        /// <summary>
        /// This is the one entry in the band where en-GB ("Analyse") and en-US ("Analyze") differ
        /// only in spelling. It is the last id of the 340 band.
        /// </summary>
        public const int ToolsTeusConfigurationChangeAclOwner = 349;
        /// <summary>
        /// The 350 band is unused, so this name skips from 349 to 360.
        /// </summary>
        public const int ToolsBaksName = 360;
        /// <summary>
        /// Description slot (+1) of the 360 band. The text refers to the allowed-owner list
        /// labelled at 363.
        /// </summary>
        public const int ToolsBaksDescription = 361;
        /// <summary>
        /// Label for the allowed-owner list. The errors for that list are 219 (empty) and 220 (not
        /// resolvable). Ids 364 to 379 have no entry.
        /// </summary>
        public const int ToolsBaksConfigurationAllowedOwner = 363;
        /// <summary>
        /// The 370 band is unused, so this band starts at 380. Its name and description take 380
        /// and 381, and ids from 382 onward belong to the tool texts that follow.
        /// </summary>
        public const int ToolsEbisName = 380;
        /// <summary>
        /// Description slot (+1) of the 380 band. No placeholder.
        /// </summary>
        public const int ToolsEbisDescription = 381;
        /// <summary>
        /// This tool's group label and description (382, 383) come before its name (385) in numeric
        /// order. Lookups go by id, so the order of the constants has no effect.
        /// </summary>
        public const int ToolsVassGroup = 382;
        /// <summary>
        /// Group description paired with 382. It comes directly after the group label, as the
        /// setting-group captions from 500 onward do.
        /// </summary>
        public const int ToolsVassGroupDescription = 383;
        /// <summary>
        /// Description for the setting labelled at 387, placed before that label in numeric order.
        /// The lookup pairs them by id only.
        /// </summary>
        public const int ToolsVassConfigurationFindOnly100PercentIdenticalDescription = 384;
        /// <summary>
        /// The name sits at 385, the fourth id of the 380 band, not at a band start.
        /// </summary>
        public const int ToolsVassName = 385;
        /// <summary>
        /// The en-GB text says "enables" and en-US says "restores"; the rest is the same. No
        /// placeholder.
        /// </summary>
        public const int ToolsVassDescription = 386;
        /// <summary>
        /// Label whose description is 384. Unlike the pair at 388 and 389, the description id here
        /// is lower than the label id.
        /// </summary>
        public const int ToolsVassConfigurationFindOnly100PercentIdentical = 387;
        /// <summary>
        /// Label paired with the description at 389, which directly follows it.
        /// </summary>
        public const int ToolsVassConfigurationFindMovedFolder = 388;
        /// <summary>
        /// Like 384, the text refers to the administrative folder level set by the label at 490.
        /// </summary>
        public const int ToolsVassConfigurationFindMovedFolderDescription = 389;
        /// <summary>
        /// From 390 on, tools are packed into one band: names and descriptions sit at 390 and 391,
        /// 392 and 393, and 395 and 396.
        /// </summary>
        public const int ToolsArcaName = 390;
        /// <summary>
        /// Description slot for the name at 390. The German text escapes its quotation marks as \"
        /// inside the C# literal. No placeholder.
        /// </summary>
        public const int ToolsArcaDescription = 391;
        /// <summary>
        /// Name of the second tool in the 390 band, placed directly after 391 with no gap.
        /// </summary>
        public const int ToolsFrakName = 392;
        /// <summary>
        /// Description for 392. No placeholder.
        /// </summary>
        public const int ToolsFrakDescription = 393;
        /// <summary>
        /// Id 394 has no entry, so this name follows 393 after a gap of one.
        /// </summary>
        public const int ToolsRapaName = 395;
        /// <summary>
        /// Description for 395. No placeholder.
        /// </summary>
        public const int ToolsRapaDescription = 396;
        /// <summary>
        /// The only setting label in the packed 390 band. A text for 398 or 399 would need its own
        /// constant and entry.
        /// </summary>
        public const int ToolsRapaConfigurationAllowedAccounts = 397;


        /// <summary>
        /// A new band starts at 400. Ids 398 and 399 are left unused between this band and the
        /// previous one.
        /// </summary>
        public const int ToolsDukeName = 400;
        /// <summary>
        /// Description slot (+1) of the 400 band. No placeholder.
        /// </summary>
        public const int ToolsDukeDescription = 401;
        /// <summary>
        /// Label for the unwanted-account list. The error for unresolvable entries in that list is
        /// 223.
        /// </summary>
        public const int ToolsDukeConfigurationUnwantedAccounts = 402;

        /// <summary>
        /// The 400 band ends at 402. This name starts at 405, so 403 and 404 have no entry.
        /// </summary>
        public const int ToolsMarsName = 405;
        /// <summary>
        /// Description for 405. It mentions both direct and indirect access rights, which matches
        /// the setting at 409.
        /// </summary>
        public const int ToolsMarsDescription = 406;
        /// <summary>
        /// Label for the list of accounts to check. The errors for that list are 225, 234 and 235.
        /// </summary>
        public const int ToolsMarsConfigurationMinimumAuthorizedAccountReferences = 407;
        /// <summary>
        /// Label for the single required access right. The error for an empty choice is 226, and
        /// the parameter error for an undefined category is 2017.
        /// </summary>
        public const int ToolsMarsConfigurationMinimumAccessRightCategoryId = 408;
        /// <summary>
        /// Check-box style label for including access granted through groups. The en-GB text has a
        /// full stop at the end and en-US does not. Ids 410 to 419 have no entry.
        /// </summary>
        public const int ToolsMarsConfigurationMinimumIncludeIndirectAccessRight = 409;
        /// <summary>
        /// The 420 band holds a name, a description and one setting, at 420 to 422.
        /// </summary>
        public const int ToolsDarsName = 420;
        /// <summary>
        /// Description slot (+1) of the 420 band. No placeholder.
        /// </summary>
        public const int ToolsDarsDescription = 421;
        /// <summary>
        /// Label for the allowed-user list. The error for unresolvable entries in it is 224. Ids
        /// 423 to 429 have no entry.
        /// </summary>
        public const int ToolsDarsConfigurationAllowedUsers = 422;
        /// <summary>
        /// Name of the 430 band. From +2 onward the band alternates labels at even ids and
        /// descriptions at odd ids.
        /// </summary>
        public const int ToolsSaraName = 430;
        /// <summary>
        /// Description slot (+1) of the 430 band. No placeholder.
        /// </summary>
        public const int ToolsSaraDescription = 431;
        /// <summary>
        /// Label at 432. Its description is the next id, 433.
        /// </summary>
        public const int ToolsSaraConfigurationCheckInheritedNtfsAccessRightsLabel = 432;
        /// <summary>
        /// The texts are long sentences with no placeholders or braces, so they pass through
        /// string.Format unchanged.
        /// </summary>
        public const int ToolsSaraConfigurationCheckInheritedNtfsAccessRightsDescription = 433;
        /// <summary>
        /// Label at 434. Its description is 435.
        /// </summary>
        public const int ToolsSaraConfigurationCheckCustomShareExistenceLabel = 434;
        /// <summary>
        /// The text contains "C$", a dollar sign and not a brace, so it needs no escaping for
        /// string.Format.
        /// </summary>
        public const int ToolsSaraConfigurationCheckCustomShareExistenceDescription = 435;
        /// <summary>
        /// The text contains "-&gt;" as plain characters. No placeholder.
        /// </summary>
        public const int ToolsSaraConfigurationCheckEveryoneFullControlLabel = 436;
        /// <summary>
        /// Description for 434's neighbour, 436. Its English and German texts are the same in
        /// meaning.
        /// </summary>
        public const int ToolsSaraConfigurationCheckEveryoneFullControlDescription = 437;
        /// <summary>
        /// The English texts use typographic quotation marks written directly in the literal. The
        /// German text uses escaped straight quotes (\"). The lookup treats both as plain
        /// characters.
        /// </summary>
        public const int ToolsSaraConfigurationCheckOpenShareLabel = 438;
        /// <summary>
        /// Last of the alternating pairs, 430 to 439. Ids 440 to 447 have no entry.
        /// </summary>
        public const int ToolsSaraConfigurationCheckOpenShareDescription = 439;
        /// <summary>
        /// The group label and description sit at 448 and 449, at the end of this tool's band and
        /// apart from its settings labels (432 to 439).
        /// </summary>
        public const int ToolsSaraGroupLabel = 448;
        /// <summary>
        /// Group description at 449, the last id of the 430 band. It directly follows the group
        /// label at 448.
        /// </summary>
        public const int ToolsSaraGroupDescription = 449;

        /// <summary>
        /// Texts shared by all tools start at 480: labels for review, modification, analyzer
        /// selection and scan settings.
        /// </summary>
        public const int ToolsAllReviewStartLabel = 480;
        /// <summary>
        /// Id 481 has no entry, so this follows 480 after a gap of one.
        /// </summary>
        public const int ToolsAllReviewSystemsLabel = 482;
        /// <summary>
        /// Ids 483 to 485 have no entry. This label is paired with the description directly after
        /// it.
        /// </summary>
        public const int ToolsAllModificationStartLabel = 486;
        /// <summary>
        /// Description for 486. The German text says "Bereingungsprozess", so a search for
        /// "Bereinigung" does not find it.
        /// </summary>
        public const int ToolsAllModificationStartDescription = 487;
        /// <summary>
        /// Label for the comment field. The error when that field is empty is 222.
        /// </summary>
        public const int ToolsAllModificationCommentLabel = 488;
        /// <summary>
        /// Label for account analyzers. The resource analyzer label is at 496, not next to this
        /// one.
        /// </summary>
        public const int ToolsAllAccountResourceAnalyzersLabel = 489;
        /// <summary>
        /// The folder level named here is the level that the texts at 384 and 389 refer to.
        /// </summary>
        public const int ToolsAllMaxAdminFolderLevelLabel = 490;
        /// <summary>
        /// Label for a switch that replaces settings for all selected file system entry points. It
        /// sits just before the depth labels at 492 and 493.
        /// </summary>
        public const int ToolsAllScanSettingsOverwriteLabel = 491;
        /// <summary>
        /// Scan depth label. The storing-depth label at 493 is a separate setting with its own
        /// text.
        /// </summary>
        public const int ToolsAllScanSettingsMaximumScanDepthLabel = 492;
        /// <summary>
        /// The English says "Depth limit for full storing", while the German names only a limit on
        /// full storage.
        /// </summary>
        public const int ToolsAllScanSettingsMaximumStoringDepthLabel = 493;
        /// <summary>
        /// Label whose description follows at 495.
        /// </summary>
        public const int ToolsAllSaveModificationDetailsLabel = 494;
        /// <summary>
        /// Description for 494. It names database storage as the thing saved.
        /// </summary>
        public const int ToolsAllSaveModificationDetailsDescription = 495;
        /// <summary>
        /// Last id of the 480 block. The German and English texts differ in form,
        /// "Ressource-Analysen" against "Resource analyzers".
        /// </summary>
        public const int ToolsAllResourceResourceAnalyzersLabel = 496;

        /// <summary>
        /// Setting-group captions start at 500. Each group has a label id and, in most cases, a
        /// description id directly after it.
        /// </summary>
        public const int ToolsAllGroupsOwnerLabel = 500;
        /// <summary>
        /// Description slot (+1) for the group at 500. No placeholder.
        /// </summary>
        public const int ToolsAllGroupsOwnerDescription = 501;
        /// <summary>
        /// The constant name says review, but the text reads "Automated Modification". Its
        /// description at 503 names both review and modification as steps.
        /// </summary>
        public const int ToolsAllGroupsReviewLabel = 502;
        /// <summary>
        /// Description for 502. No placeholder.
        /// </summary>
        public const int ToolsAllGroupsReviewDescription = 503;
        /// <summary>
        /// Group label for owner changes, shown next to the owner analysis group at 500.
        /// </summary>
        public const int ToolsAllGroupsChildrenOwnerLabel = 504;
        /// <summary>
        /// Description for 504. No placeholder.
        /// </summary>
        public const int ToolsAllGroupsChildrenOwnerDescription = 505;
        /// <summary>
        /// The only group in this block with no description id. The next id, 507, starts a new
        /// group.
        /// </summary>
        public const int ToolsAllGroupsCommonLabel = 506;
        /// <summary>
        /// Group label for account risk analysis. Its analyzer selection label is 489.
        /// </summary>
        public const int ToolsAllGroupsAccountResourceAnalysisLabel = 507;
        /// <summary>
        /// Description for 507. No placeholder.
        /// </summary>
        public const int ToolsAllGroupsAccountResourceAnalysisDescription = 508;
        /// <summary>
        /// Group label for the account lists. This group has a description at 510.
        /// </summary>
        public const int ToolsAllGroupsAccountListsLabel = 509;
        /// <summary>
        /// Description for 509. No placeholder.
        /// </summary>
        public const int ToolsAllGroupsAccountListsDescription = 510;
        /// <summary>
        /// Group label for required access rights. The settings inside it use 407 to 409.
        /// </summary>
        public const int ToolsAllGroupsMinimumAccessRightsLabel = 511;
        /// <summary>
        /// Description for 511. No placeholder.
        /// </summary>
        public const int ToolsAllGroupsMinimumAccessRightsDescription = 512;
        /// <summary>
        /// Group label for the scan settings at 491 to 493.
        /// </summary>
        public const int ToolsAllGroupsScanSettingsLabel = 513;
        /// <summary>
        /// Description for 513. No placeholder.
        /// </summary>
        public const int ToolsAllGroupsScanSettingsDescription = 514;
        /// <summary>
        /// Group label for resource risk analysis. Its analyzer selection label is 496.
        /// </summary>
        public const int ToolsAllGroupsResourceResourceAnalysisLabel = 515;
        /// <summary>
        /// Last id of the 500 block. Task texts start at 610, so 517 to 609 have no entry here.
        /// </summary>
        public const int ToolsAllGroupsResourceResourceAnalysisDescription = 516;

        /// <summary>
        /// Task names and descriptions start at 610. Name and description pairs use adjacent ids.
        /// Texts 632 and 633 are progress messages that take one placeholder, {0}, for the number
        /// of accounts processed.
        /// </summary>
        public const int ToolsTasksScanResourcesName = 610;
        /// <summary>
        /// Description paired with 610. The en-GB text reads "Read in" and en-US reads "Read"; the
        /// rest is the same.
        /// </summary>
        public const int ToolsTasksScanResourcesDescription = 611;
        /// <summary>
        /// Next task name at 620, ten ids after 610, with 612 to 619 unused.
        /// </summary>
        public const int ToolsTasksScanAccountsName = 620;
        /// <summary>
        /// Description for 620. No placeholder.
        /// </summary>
        public const int ToolsTasksScanAccountsDescription = 621;
        /// <summary>
        /// Name at 630. The two progress texts that follow belong to the same task.
        /// </summary>
        public const int ToolsTasksAnalyzerAccountsName = 630;
        /// <summary>
        /// Description for 630. No placeholder.
        /// </summary>
        public const int ToolsTasksAnalyzerAccountsDescription = 631;
        /// <summary>
        /// {0} is the processed count. With 250, the en-US text reads "Account generation: 250
        /// account(s) processed". The German text always says "Konten", whatever the number.
        /// </summary>
        public const int ToolsTasksAnalyzerAccountsProgressAnalysis = 632;
        /// <summary>
        /// Same form as 632, with {0} for the processed count. With 3, the en-US text reads
        /// "Account relation analysis: 3 account(s) processed". Ids 634 to 699 have no entry.
        /// </summary>
        public const int ToolsTasksAnalyzerAccountsProgressRelations = 633;
        /// <summary>
        /// Analyzer task names start at 700. This name has the same text as 703, so the name alone
        /// does not tell the two exports apart; their descriptions do.
        /// </summary>
        public const int ToolsTasksAnalyzerActiveDirectoryExportName = 700;
        /// <summary>
        /// The description at 701 names Active Directory resources. The one at 704 names file
        /// system resources.
        /// </summary>
        public const int ToolsTasksAnalyzerActiveDirectoryExportDescription = 701;
        /// <summary>
        /// Id 702 has no entry. The texts equal those at 700.
        /// </summary>
        public const int ToolsTasksAnalyzerFileSystemExportName = 703;
        /// <summary>
        /// Description for 703. No placeholder.
        /// </summary>
        public const int ToolsTasksAnalyzerFileSystemExportDescription = 704;
        /// <summary>
        /// Id 705 has no entry, so this follows 704 after a gap of one.
        /// </summary>
        public const int ToolsTasksAnalyzerCreatorOwnerName = 706;
        /// <summary>
        /// Description for 706. No placeholder.
        /// </summary>
        public const int ToolsTasksAnalyzerCreatorOwnerDescription = 707;
        /// <summary>
        /// Id 708 has no entry. From 712 on, pairs follow each other with no gaps.
        /// </summary>
        public const int ToolsTasksAnalyzerUnresolvedAccountsName = 709;
        /// <summary>
        /// The en-GB text spells "unkown" and en-US spells "unknown", so the two English cultures
        /// do not hold the same string here.
        /// </summary>
        public const int ToolsTasksAnalyzerUnresolvedAccountsDescription = 710;
        /// <summary>
        /// Id 711 has no entry. From here up to 725, every id has an entry.
        /// </summary>
        public const int ToolsTasksAnalyzerOwnerName = 712;
        /// <summary>
        /// en-GB uses "Analyse" and en-US uses "Analyze"; the rest matches.
        /// </summary>
        public const int ToolsTasksAnalyzerOwnerDescription = 713;
        /// <summary>
        /// Name at 714, directly after 713.
        /// </summary>
        public const int ToolsTasksAnalyzerBrokenInheritanceName = 714;
        /// <summary>
        /// Description for 714. No placeholder.
        /// </summary>
        public const int ToolsTasksAnalyzerBrokenInheritanceDescription = 715;
        /// <summary>
        /// Name at 716.
        /// </summary>
        public const int ToolsTasksAnalyzerListAccessName = 716;
        /// <summary>
        /// Description for 716. No placeholder.
        /// </summary>
        public const int ToolsTasksAnalyzerListAccessDescription = 717;
        /// <summary>
        /// Name at 718.
        /// </summary>
        public const int ToolsTasksAnalyzerRedundantUserAccessRightsName = 718;
        /// <summary>
        /// Description for 718. No placeholder.
        /// </summary>
        public const int ToolsTasksAnalyzerRedundantUserAccessRightsDescription = 719;
        /// <summary>
        /// Name at 720. It matches the tool at 405 and its settings at 407 to 409.
        /// </summary>
        public const int ToolsTasksAnalyzerMinimumAccountAccessRightsName = 720;
        /// <summary>
        /// Description for 720. No placeholder.
        /// </summary>
        public const int ToolsTasksAnalyzerMinimumAccountAccessRightsDescription = 721;
        /// <summary>
        /// Name at 722. It goes with the tool at 420.
        /// </summary>
        public const int ToolsTasksAnalyzerDirectUserAccessRightsName = 722;
        /// <summary>
        /// Description for 722. No placeholder.
        /// </summary>
        public const int ToolsTasksAnalyzerDirectUserAccessRightsDescription = 723;
        /// <summary>
        /// Name at 724. It goes with the tool at 430.
        /// </summary>
        public const int ToolsTasksAnalyzerShareAccessRightsName = 724;
        /// <summary>
        /// Last of the analyzer pairs. Ids 726 to 779 have no entry.
        /// </summary>
        public const int ToolsTasksAnalyzerShareAccessRightsDescription = 725;
        /// <summary>
        /// Name at 780. The review and modification task pairs use 780 to 783.
        /// </summary>
        public const int ToolsTasksStartReviewName = 780;
        /// <summary>
        /// Description for 780. No placeholder.
        /// </summary>
        public const int ToolsTasksStartReviewDescription = 781;
        /// <summary>
        /// Name at 782. The labels at 486 and 487 refer to stopping before this step.
        /// </summary>
        public const int ToolsTasksStartModificationName = 782;
        /// <summary>
        /// Last task text. Parameter errors start at 2000, so 784 to 1999 have no entry.
        /// </summary>
        public const int ToolsTasksStartModificationDescription = 783;

        /// <summary>
        /// Parameter validation errors start at 2000, well away from the UI text ids. Several of
        /// them take two placeholders. In 2000 and 2009, {0} is the expected type and {1} the
        /// configured one. In 2001 to 2004, 2007 and 2008, {0} is the actual value or count and {1}
        /// the limit. Example: with 7 and 5, text 2002 reads "The value 7 is greater than the
        /// maximum allowed value 5."
        /// </summary>
        public const int ToolsAllParameterErrorWrongDataType = 2000;
        /// <summary>
        /// {0} is the value and {1} the minimum. With 3 and 5, the en-US text reads "The value 3 is
        /// less than the minimum allowed value 5."
        /// </summary>
        public const int ToolsAllParameterErrorNumberLessThenMinimum = 2001;
        /// <summary>
        /// Upper-bound partner of 2001, with the same argument order: value first, then limit.
        /// </summary>
        public const int ToolsAllParameterErrorNumberGreaterThenMaximum = 2002;
        /// <summary>
        /// {0} is the actual length and {1} the minimum. With 2 and 4, the en-US text reads "The
        /// value length 2 is less than the minimum allowed value 4."
        /// </summary>
        public const int ToolsAllParameterErrorStringLengthLessThenMinimum = 2003;
        /// <summary>
        /// Same argument order as 2003: actual length, then maximum.
        /// </summary>
        public const int ToolsAllParameterErrorStringLengthGreaterThenMaximum = 2004;
        /// <summary>
        /// No placeholder, so the required pattern does not appear in the message.
        /// </summary>
        public const int ToolsAllParameterErrorStringPatternNotMatched = 2005;
        /// <summary>
        /// No placeholder, so the rejected culture name does not appear in the message.
        /// </summary>
        public const int ToolsAllParameterErrorCultureNameUnknown = 2006;
        /// <summary>
        /// {0} is the configured count and {1} the minimum. With 0 and 1, the en-US text reads "The
        /// number of 0 configured elements is less than the minimum number of 1 required elements."
        /// </summary>
        public const int ToolsAllParameterErrorListLengthLessThenMinimum = 2007;
        /// <summary>
        /// Same argument order as 2007: configured count, then maximum.
        /// </summary>
        public const int ToolsAllParameterErrorListLengthGreaterThenMaximum = 2008;
        /// <summary>
        /// Same text and argument order as 2000, but for a single list element.
        /// </summary>
        public const int ToolsAllParameterErrorListElementWrongDataType = 2009;
        /// <summary>
        /// Only one placeholder here, {0}, the expected type. The configured type is not part of
        /// this message.
        /// </summary>
        public const int ToolsAllParameterErrorListElementsWrongDataType = 2010;
        /// <summary>
        /// No placeholder. It covers a missing set of technology ids, before any single id is
        /// checked.
        /// </summary>
        public const int ToolsAllParameterErrorUriMissingTechnologyIds = 2011;
        /// <summary>
        /// {0} is the technology id. With 7, the en-US text reads "The URI cannot be verified
        /// because the specified technology with id 7 is unknown."
        /// </summary>
        public const int ToolsAllParameterErrorUriTechnologyIdNotSupported = 2012;
        /// <summary>
        /// No placeholder. It covers the URI's format, separate from the technology checks at 2011
        /// and 2012.
        /// </summary>
        public const int ToolsAllParameterErrorUriInvalidFormat = 2013;
        /// <summary>
        /// No placeholder, so the account that was not found is not named in the message.
        /// </summary>
        public const int ToolsAllParameterErrorAccountNotResolvable = 2014;
        /// <summary>
        /// The text says "undefined" for a value that is null. No placeholder.
        /// </summary>
        public const int ToolsAllParameterErrorNullValueNotAllowed = 2015;
        /// <summary>
        /// No placeholder. It reports a list with no elements, separate from the count-based check
        /// at 2007.
        /// </summary>
        public const int ToolsAllParameterErrorEmptyAccountList = 2016;
        /// <summary>
        /// No placeholder. This is the parameter-level counterpart of the UI error at 226.
        /// </summary>
        public const int ToolsAllParameterErrorAccessCategoryUndefined = 2017;
        /// <summary>
        /// Last id in the table. A new id added after it also needs a new entry at the end of the
        /// initializer, with all three cultures.
        /// </summary>
        public const int ToolsAllParameterErrorAccountUndefined = 2018;


        #endregion
        /// <summary>
        /// Outer key: text id. Inner key: culture name. The constructor fills this table once, and
        /// it is passed on as a whole at load time.
        /// </summary>
        private readonly Dictionary<int, Dictionary<string, string>> moduleLanguageStrings;
        /// <summary>
        /// This field is filled by the framework's injection at the given run level and is never
        /// assigned in this class. Load dereferences it, so injection must have happened before
        /// Load runs.
        /// </summary>
        [InjectedService(RunLevel.Load)]
        private ILanguageStrings languageStrings;
        /// <summary>
        /// Registration happens at load time rather than in the constructor, because the injected
        /// language-string service is not available while the object is being built.
        /// </summary>
        protected override void Load()
        {
            // The base load runs first, so framework setup completes before the texts are handed
            // over.
            base.Load();
            // The table is passed by reference. Any change made to it after this call depends on
            // how the shared service stores it.
            languageStrings.RegisterLanguageStrings(moduleLanguageStrings);
        }

        /// <summary>
        /// Builds the complete text table up front. Any duplicate outer or inner key throws here,
        /// because each initializer entry is added through Dictionary.Add.
        /// </summary>
        public SuiteLanguageStringResourceService()
        {
            // Rules for editing entries: every id needs all three culture keys, written exactly as
            // "en-US", "en-GB" and "de-DE". The inner dictionaries use the default string
            // comparer, which is case-sensitive, so "en-us" would be a different key. Within an
            // entry, every culture must keep the same placeholders ({0}, {1}), because one
            // argument list is used to format whichever culture is chosen. A literal brace in a
            // text must be written doubled ({{ or }}) if the text is passed through string.Format.
            this.moduleLanguageStrings = new Dictionary<int, Dictionary<string, string>>
            {
                {
                    SuiteNoUriSpecified,
                    new Dictionary<string, string>
                    {
                        { "en-US", "No URI specified!" },
                        { "en-GB", "No URI specified!" },
                        { "de-DE", "Keine URI angegeben!" }
                    }
                },
                {
                    SuiteInvalidUri,
                    new Dictionary<string, string>
                    {
                        { "en-US", "No valid URI specified!" },
                        { "en-GB", "No valid URI specified!" },
                        { "de-DE", "Keine gültige URI angegeben!" }
                    }
                },
                {
                    SuiteEdisFqdnEmpty,
                    new Dictionary<string, string>
                    {
                        { "en-US", "The full qualified domain name or the LDAP path of the domain is empty." },
                        { "en-GB", "The full qualified domain name or the LDAP path of the domain is empty." },
                        { "de-DE", "Der vollqualifizierte Domänenname oder der LDAP-Pfad ist leer." }
                    }
                },
                {
                    SuiteEdisNoJsonExportFileName,
                    new Dictionary<string, string>
                    {
                        { "en-US", "No JSON export file name specified!" },
                        { "en-GB", "No JSON export file name specified!" },
                        { "de-DE", "Es wurde kein Dateiname für den JSON-Export angegeben!" }
                    }
                },
                {
                    SuiteTeusInvalidOwnerSid,
                    new Dictionary<string, string>
                    {
                        { "en-US", "No valid owner SID specified!" },
                        { "en-GB", "No valid owner SID specified!" },
                        { "de-DE", "Keine gültige SID für den Besitzer angegeben!" }
                    }
                },
                {
                    SuiteTeusInvalidUserName,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Invalid user name" },
                        { "en-GB", "Invalid user name" },
                        { "de-DE", "Ungültiger Benutzername" }
                    }
                },
                {
                    SuiteTeusInvalidOwner,
                    new Dictionary<string, string>
                    {
                        { "en-US", "No valid owner specified! ({0})" },
                        { "en-GB", "No valid owner specified! ({0})" },
                        { "de-DE", "Kein gültiger Besitzer angegeben! ({0})" }
                    }
                },
                {
                    SuiteNoAccountNameSpecified,
                    new Dictionary<string, string>
                    {
                        { "en-US", "No account name specified!" },
                        { "en-GB", "No account name specified!" },
                        { "de-DE", "Kein Konto-Name angegeben!" }
                    }
                },
                {
                    SuiteNoAccountPasswordSpecified,
                    new Dictionary<string, string>
                    {
                        { "en-US", "No account password specified!" },
                        { "en-GB", "No account password specified!" },
                        { "de-DE", "Kein Konto-Kennwort angegeben!" }
                    }
                },
                {
                    SuiteNoResourceEntryPointsSpecified,
                    new Dictionary<string, string>
                    {
                        { "en-US", "No resource entry points specified!" },
                        { "en-GB", "No resource entry points specified!" },
                        { "de-DE", "Keine Einstiegspunkte für Ressourcen angegeben!" }
                    }
                },
                {
                    SuiteAllowedOwnerEmpty,
                    new Dictionary<string, string>
                    {
                        { "en-US", "No allowed owner specified" },
                        { "en-GB", "No allowed owner specified" },
                        { "de-DE", "Es wurden keine erlaubten Besitzer spezifiziert." }
                    }
                },
                {
                    SuiteAllowedOwnerNotResolvable,
                    new Dictionary<string, string>
                    {
                        { "en-US", "The following allowed owner are not resolvable: {0}" },
                        { "en-GB", "The following allowed owner are not resolvable: {0}" },
                        { "de-DE", "Die folgenden erlaubten Besitzer sind nicht auflösbar: {0}" }
                    }
                },
                {
                    SuiteAllDefaultOwner,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Default owner" },
                        { "en-GB", "Default owner" },
                        { "de-DE", "Standard-Besitzer" }
                    }
                },
                {
                    SuiteModificationCommentMissing,
                    new Dictionary<string, string>
                    {
                        { "en-US", "No modification comment specified!" },
                        { "en-GB", "No modification comment specified!" },
                        { "de-DE", "Es wurde kein Kommentar für die Bereinigung angegeben!" }
                    }
                },
                {
                    SuiteUnwantedAccountReferenceNotResolvable,
                    new Dictionary<string, string>
                    {
                        { "en-US", "The following unwanted accounts are not resolvable: {0}" },
                        { "en-GB", "The following unwanted accounts are not resolvable: {0}" },
                        { "de-DE", "Die folgenden ungewollten Konten sind nicht auflösbar: {0}" }
                    }
                },
                {
                    SuiteUserAccountReferenceNotResolvable,
                    new Dictionary<string, string>
                    {
                        { "en-US", "The following user accounts are not resolvable: {0}" },
                        { "en-GB", "The following user accounts are not resolvable: {0}" },
                        { "de-DE", "Die folgenden Benutzer-Konten sind nicht auflösbar: {0}" }
                    }
                },
                {
                    SuiteNoAccountReferenceSpecified,
                    new Dictionary<string, string>
                    {
                        { "en-US", "At least one account is required." },
                        { "en-GB", "At least one account is required." },
                        { "de-DE", "Mindestens ein Konto ist erforderlich." }
                    }
                },
                {
                    SuiteNoAccessRightSelected,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Select one access right." },
                        { "en-GB", "Select one access right." },
                        { "de-DE", "Wählen Sie ein Zugriffsrecht." }
                    }
                },
                {
                    SuiteNoAnalyzerSelected,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Select at least one risk analyzer." },
                        { "en-GB", "Select at least one risk analyzer." },
                        { "de-DE", "Wählen Sie mindestens eine Analyse." }
                    }
                },
                {
                    SuiteIntegerValueMinError ,
                    new Dictionary<string, string>
                    {
                        { "en-US",  "Value is too small." },
                        { "en-GB",  "Value is too small." },
                        { "de-DE",  "Wert ist zu klein." }
                    }
                },
                {
                     SuiteIntegerValueMaxError ,
                    new Dictionary<string, string>
                    {
                        { "en-US",  "Value is too large." },
                        { "en-GB",  "Value is too large." },
                        { "de-DE",  "Wert ist zu groß." }
                    }
                },
                {
                     SuiteStringValueMinError ,
                    new Dictionary<string, string>
                    {
                        { "en-US",  "String length is too small." },
                        { "en-GB",  "String length is too small." },
                        { "de-DE",  "Eingabewert ist zu kurz." }
                    }
                },
                {
                     SuiteStringValueMaxError ,
                    new Dictionary<string, string>
                    {
                        { "en-US",  "String inputs exceed the maximum" },
                        { "en-GB",  "String inputs exceed the maximum." },
                        { "de-DE",  "Eingabewert überschreitet die maximale Länge." }
                    }
                },
                {
                     SuiteStringValueNotValidError ,
                    new Dictionary<string, string>
                    {
                        { "en-US",  "String has no suitable format." },
                        { "en-GB",  "string has no suitable format." },
                        { "de-DE",  "Eingabewert hat nicht das passende Format." }
                    }
                },
                {
                     SuiteValueWrongDataTypeError ,
                    new Dictionary<string, string>
                    {
                        { "en-US",  "Error occured during value check: wrong datatype." },
                        { "en-GB",  "Error occured during value check: wrong datatype." },
                        { "de-DE",  "Ein Fehler ist während der Werteüberprüfung aufgetreten: falscher Datentyp." }
                    }
                },
                {
                     SuiteAccountReferencesMinListLengthError ,
                    new Dictionary<string, string>
                    {
                        { "en-US",  "Specify at least {0} account." },
                        { "en-GB",  "Specify at least {0} account." },
                        { "de-DE",  "Geben Sie mindestens {0} Account an." }
                    }
                },
                {
                     SuiteAccountReferencesMaxListLengthError ,
                    new Dictionary<string, string>
                    {
                        { "en-US",  "Specify a maximum of {0} accounts." },
                        { "en-GB",  "Specify a maximum of {0} accounts." },
                        { "de-DE",  "Geben Sie maximal {0} Accounts an." }
                    }
                },
                {
                    ToolsEdisName,
                    new Dictionary<string, string>
                    {
                        { "en-US", "EDIS" },
                        { "en-GB", "EDIS" },
                        { "de-DE", "EDIS" }
                    }
                },
                {
                    ToolsEdisDescription,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Reading the domains as-is situation" },
                        { "en-GB", "Reading the domains as-is situation" },
                        { "de-DE", "Erfassung der Domänen Ist-Situation" }
                    }
                },
                {
                    ToolsEdisConfigurationActiveDirectoryEntryPoint,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Active Directory LDAP Paths" },
                        { "en-GB", "Active Directory LDAP Paths" },
                        { "de-DE", "Active Directory LDAP Pfade" }
                    }
                },
                {
                    ToolsEdisConfigurationExportFileName,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Active Directory Export file name (JSON)" },
                        { "en-GB", "Active Directory Export file name (JSON)" },
                        { "de-DE", "Active Directory Export Dateiname (JSON)" }
                    }
                },
                {
                    ToolsEfisName,
                    new Dictionary<string, string>
                    {
                        { "en-US", "EFIS" },
                        { "en-GB", "EFIS" },
                        { "de-DE", "EFIS" }
                    }
                },
                {
                    ToolsEfisDescription,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Record the actual file server situation" },
                        { "en-GB", "Record the actual file server situation" },
                        { "de-DE", "Erfassen der Fileserver-Ist-Situation" }
                    }
                },
                {
                    ToolsEfisConfigurationExportFileName,
                    new Dictionary<string, string>
                    {
                        { "en-US", "File system Export file name (JSON)" },
                        { "en-GB", "File system Export file name (JSON)" },
                        { "de-DE", "Dateisystem Export Dateiname (JSON)" }
                    }
                },
                {
                    ToolsErbeName,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Remove Creators and Owners" },
                        { "en-GB", "Remove Creators and Owners" },
                        { "de-DE", "Entfernen von Erstellern und Besitzern" }
                    }
                },
                {
                    ToolsErbeDescription,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Checks and corrects the owner-creator properties of your directories. Different owners are replaced by the administrator again." },
                        { "en-GB", "Checks and corrects the owner-creator properties of your directories. Different owners are replaced by the administrator again." },
                        { "de-DE", "Überprüft und korrigiert die Ersteller-Besitzer-Eigenschaften Ihrer Verzeichnisse. Abweichende Besitzer werden wieder durch den Administrator ersetzt." }
                    }
                },
                {
                    ToolsErbeConfigurationResourceEntryPointsPath,
                    new Dictionary<string, string>
                    {
                        { "en-US", "UNC Path" },
                        { "en-GB", "UNC Path" },
                        { "de-DE", "UNC Pfad" }
                    }
                },
                {
                    ToolsErbeConfigurationResourceEntryPointsAccount,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Account name" },
                        { "en-GB", "Account name" },
                        { "de-DE", "Konto-Name" }
                    }
                },
                {
                    ToolsErbeConfigurationResourceEntryPointsPassword,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Account password" },
                        { "en-GB", "Account password" },
                        { "de-DE", "Konto-Kennwort" }
                    }
                },
                {
                    ToolsLarsName,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Analyze and correct list groups" },
                        { "en-GB", "Analyze and correct list groups" },
                        { "de-DE", "Listgruppen analysieren und korrigieren" }
                    }
                },
                {
                    ToolsLarsDescription,
                    new Dictionary<string, string>
                    {
                        { "en-US", "List group analysis and restructuring software" },
                        { "en-GB", "List group analysis and restructuring software" },
                        { "de-DE", "Listgruppen Analyse- und Restrukturierungs-Software" }
                    }
                },
                {
                    ToolsTeusName,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Removing unknown SIDs" },
                        { "en-GB", "Removing unknown SIDs" },
                        { "de-DE", "Entfernen unbekannter SIDs" }
                    }
                },
                {
                    ToolsTeusDescription,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Identifies non-resolvable SIDs and delete these authorization entries." },
                        { "en-GB", "Identifies non-resolvable SIDs and delete these authorization entries." },
                        { "de-DE", "Identifiziert nicht auflösbare SIDs und löscht diese verwaisten Kontenreferenzen." }
                    }
                },
                {
                    ToolsTeusConfigurationResourceEntryPointsPath,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Scan path" },
                        { "en-GB", "Scan path" },
                        { "de-DE", "Scan-Pfad" }
                    }
                },
                {
                    ToolsTeusConfigurationResourceEntryPointsAccount,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Account name" },
                        { "en-GB", "Account name" },
                        { "de-DE", "Konto-Name" }
                    }
                },
                {
                    ToolsTeusConfigurationResourceEntryPointsPassword,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Account password" },
                        { "en-GB", "Account password" },
                        { "de-DE", "Konto-Kennwort" }
                    }
                },
                {
                    ToolsTeusConfigurationRemoveUnresolvedAceAccounts,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Detect unresolved accounts in access control list entries" },
                        { "en-GB", "Detect unresolved accounts in access control list entries" },
                        { "de-DE", "Verwaiste Kontorefenrenzen in Berechtigungseinträgen erkennen" }
                    }
                },
                {
                    ToolsTeusConfigurationModifyChildrenOwner,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Owner of subfolders will also be modified" },
                        { "en-GB", "Owner of subfolders will also be modified" },
                        { "de-DE", "Besitzer von Unterordnern werden auch geändert" }
                    }
                },
                {
                    ToolsTeusConfigurationModifyDocumentsOwner,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Owner of documents will also be modified" },
                        { "en-GB", "Owner of documents will also be modified" },
                        { "de-DE", "Besitzer von Dokumenten werden auch geändert" }
                    }
                },
                {
                    ToolsTeusConfigurationChangeAclOwner,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Analyze unresolved owner accounts" },
                        { "en-GB", "Analyse unresolved owner accounts" },
                        { "de-DE", "Verwaiste Besitzerkonten analysieren" }
                    }
                },
                {
                    ToolsBaksName,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Guarantee allowed Owner" },
                        { "en-GB", "Guarantee allowed Owner" },
                        { "de-DE", "Erlaubte Besitzer sicherstellen" }
                    }
                },
                {
                    ToolsBaksDescription,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Identifies deviations of owners to the configured list of allowed owners." },
                        { "en-GB", "Identifies deviations of owners to the configured list of allowed owners." },
                        { "de-DE", "Identifiziert Abweichungen von Besitzern zu den konfigurierten erlaubten Besitzern." }
                    }
                },
                {
                    ToolsBaksConfigurationAllowedOwner,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Other Allowed Owner" },
                        { "en-GB", "Other Allowed Owner" },
                        { "de-DE", "Andere erlaubte Besitzer" }
                    }
                },
                {
                    ToolsEbisName,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Access Rights Recorder" },
                        { "en-GB", "Access Rights Recorder" },
                        { "de-DE", "Zugriffsrechte-Rekorder" }
                    }
                },
                {
                    ToolsEbisDescription,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Records the access rights of all configured resources." },
                        { "en-GB", "Records the access rights of all configured resources." },
                        { "de-DE", "Zeichnet alle Zugriffsrechte der konfigurierten Systeme auf." }
                    }
                },
                {
                    ToolsVassGroup,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Inheritance analysis settings" },
                        { "en-GB", "Inheritance analysis settings" },
                        { "de-DE", "Einstellungen für Vererbungsanalyse" }
                    }
                },
                {
                    ToolsVassGroupDescription,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Broken inheritance search and correction" },
                        { "en-GB", "Broken inheritance search and correction" },
                        { "de-DE", "Unterbrochene Vererbung finden und korrigieren" }
                    }
                },
                {
                    ToolsVassConfigurationFindOnly100PercentIdenticalDescription,
                    new Dictionary<string, string>
                    {
                        { "en-US", "The permissions of the subfolder are identical, only the inheritance is interrupted. Inheritance is restored below the configured administrative folder level." },
                        { "en-GB", "The permissions of the subfolder are identical, only the inheritance is interrupted. Inheritance is restored below the configured administrative folder level." },
                        { "de-DE", "Berechtigungslage des untergeordneten Ordners ist identisch, lediglich die Vererbung ist unterbrochen. Die Vererbung wird unterhalb der konfigurierten administrativen Ordner-Ebene wiederhergestellt." }
                    }
                },
                {
                    ToolsVassName,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Restore broken inheritance" },
                        { "en-GB", "Restore broken inheritance" },
                        { "de-DE", "Wiederherstellung unterbrochener Vererbung" }
                    }
                },
                {
                    ToolsVassDescription,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Searches for folders with disabled inheritance of access rights and restores the inheritance." },
                        { "en-GB", "Searches for folders with disabled inheritance of access rights and enables the inheritance." },
                        { "de-DE", "Sucht Ordner mit deaktivierter Vererbung und aktiviert diese wieder." }
                    }
                },
                {
                    ToolsVassConfigurationFindOnly100PercentIdentical,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Special case: Only consider folders with the same permissions below" },
                        { "en-GB", "Special case: Only consider folders with the same permissions below" },
                        { "de-DE", "Spezialfall: Nur Ordner mit gleicher Berechtigungslage unterhalb berücksichtigen" }
                    }
                },
                {
                    ToolsVassConfigurationFindMovedFolder,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Additional function: Find moved directories" },
                        { "en-GB", "Additional function: Find moved directories" },
                        { "de-DE", "Zusatzfunktion: Finde verschobene Verzeichnisse" }
                    }
                },
                {
                    ToolsVassConfigurationFindMovedFolderDescription,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Permission is different, although inheritance is active. Inheritance is restored below the configured administrative folder level." },
                        { "en-GB", "Permission is different, although inheritance is active. Inheritance is restored below the configured administrative folder level." },
                        { "de-DE", "Berechtigungslage ist unterschiedlich, obwohl die Vererbung aktiv ist. Die Vererbung wird unterhalb der konfigurierten administrativen Ordner-Ebene wiederhergestellt." }
                    }
                },
                {
                    ToolsArcaName,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Account Risk- & Compliance-Assessment" },
                        { "en-GB", "Account Risk- & Compliance-Assessment" },
                        { "de-DE", "Account Risk- & Compliance-Assessment" }
                    }
                },
                {
                    ToolsArcaDescription,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Analyzes accounts against several best-practice criterias." },
                        { "en-GB", "Analyzes accounts against several best-practice criterias." },
                        { "de-DE", "Analysiert Konto basierend auf \"Best-practice\"-Kriterien." }
                    }
                },
                {
                    ToolsFrakName,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Flexible Resource Analysis & Correction" },
                        { "en-GB", "Flexible Resource Analysis & Correction" },
                        { "de-DE", "Flexible Ressourcen Analyse und Korrektur" }
                    }
                },
                {
                    ToolsFrakDescription,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Analyzes and corrects resources according to flexible defined criterias." },
                        { "en-GB", "Analyzes and corrects resources according to flexible defined criterias." },
                        { "de-DE", "Analysiert und korrigiert Ressourcen basierend auf flexibel definierten Kriterien." }
                    }
                },
                {
                    ToolsRapaName,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Redundant Account Permission Analysis" },
                        { "en-GB", "Redundant Account Permission Analysis" },
                        { "de-DE", "Redundante Zugriffsrechte" }
                    }
                },
                {
                    ToolsRapaDescription,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Detects direct account access rights, which the account gains allready through its group memberships." },
                        { "en-GB", "Detects direct account access rights, which the account gains allready through its group memberships." },
                        { "de-DE", "Erkennt direkte Zugriffsrechte, die das Konto bereits durch seine Gruppenmitgliedschaften erhält." }
                    }
                },
                {
                    ToolsRapaConfigurationAllowedAccounts,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Allowed accounts with redundant direct access" },
                        { "en-GB", "Allowed accounts with redundant direct access" },
                        { "de-DE", "Erlaubte Konten mit redundantem direktem Zugriffsrecht" }
                    }
                },
                {
                    ToolsDukeName,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Remove direct access rights of unwanted accounts" },
                        { "en-GB", "Remove direct access rights of unwanted accounts" },
                        { "de-DE", "Direktzugriffsrechte ungewollter Konten entfernen" }
                    }
                },
                {
                    ToolsDukeDescription,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Identifies all access rights of the configured unwanted accounts and remove them." },
                        { "en-GB", "Identifies all access rights of the configured unwanted accounts and remove them." },
                        { "de-DE", "Identifiziert Zugriffsrechte der konfigurierten ungewollten Konten und entfernt diese." }
                    }
                },
                {
                    ToolsDukeConfigurationUnwantedAccounts,
                    new Dictionary<string, string>
                    {
                        { "en-US", "All unwanted accounts" },
                        { "en-GB", "All unwanted accounts" },
                        { "de-DE", "Alle ungewollten Konten" }
                    }
                },
                {
                    ToolsMarsName,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Required Account Permission Analysis" },
                        { "en-GB", "Required Account Permission Analysis" },
                        { "de-DE", "Erforderliche Kontozugriffsrechte analysieren" }
                    }
                },
                {
                    ToolsMarsDescription,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Checks all resources for required account access rights, considering both direct and indirect access rights." },
                        { "en-GB", "Checks all resources for required account access rights, considering both direct and indirect access rights." },
                        { "de-DE", "Prüft alle Ressourcen auf erforderliche Zugriffsrechte für Konten und berücksichtigt dabei sowohl direkt als auch indirekte Zugriffsrechte."}
                    }
                },
                {
                    ToolsMarsConfigurationMinimumAuthorizedAccountReferences,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Accounts to grant the required access rights" },
                        { "en-GB", "Accounts to grant the required access rights" },
                        { "de-DE", "Konten, denen das erforderliche Zugriffsrecht gewährt werden soll" }
                    }
                },
                {
                    ToolsMarsConfigurationMinimumAccessRightCategoryId,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Required access right" },
                        { "en-GB", "Required access right" },
                        { "de-DE", "Erforderliches Zugriffsrecht" }
                    }
                },
                {
                    ToolsMarsConfigurationMinimumIncludeIndirectAccessRight,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Consider also indirect access rights (access right of groups, where the account is member of)" },
                        { "en-GB", "Consider also indirect access rights (access right of groups, where the account is member of)." },
                        { "de-DE", "Berücksichtige auch indirekte Zugriffsrechte (Zugriffsrechte von Gruppen, in denen das Konto Mitglied ist)" }
                    }
                },
                {
                    ToolsDarsName,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Direct User Access Right Analysis" },
                        { "en-GB", "Direct User Access Right Analysis" },
                        { "de-DE", "Direkte Benutzerzugriffsrechte analysieren" }
                    }
                },
                {
                    ToolsDarsDescription,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Detects and analyzes direct user access rights." },
                        { "en-GB", "Detects and analyzes direct user access rights." },
                        { "de-DE", "Erkennt und analysiert direkte Benutzerzugriffsrechte." }
                    }
                },
                {
                    ToolsDarsConfigurationAllowedUsers,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Allowed users with direct access rights" },
                        { "en-GB", "Allowed users with direct access rights" },
                        { "de-DE", "Erlaubte Benutzer mit direktem Zugriffsrecht" }
                    }
                },
                {
                    ToolsSaraName,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Share Access Rights Analysis" },
                        { "en-GB", "Share Access Rights Analysis" },
                        { "de-DE", "Freigabe-Zugriffsrechte analysieren" }
                    }
                },
                {
                    ToolsSaraDescription,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Analyzes file system share and detects risks" },
                        { "en-GB", "Analyzes file system share and detects risks" },
                        { "de-DE", "Analysiert die Dateifreigabe-Zugriffsrechte und detektiert Risiken" }
                    }
                },
                {
                    ToolsSaraConfigurationCheckInheritedNtfsAccessRightsLabel,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Check for disabled inheritance" },
                        { "en-GB", "Check for disabled inheritance" },
                        { "de-DE", "Auf deaktivierte Vererbung prüfen" }
                    }
                },
                {
                    ToolsSaraConfigurationCheckInheritedNtfsAccessRightsDescription,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Best practices: The inheritance of NTFS access rights on shares should be disabled. Remotely changing inherited NTFS permissions will delete all access rights and make the share unusable." },
                        { "en-GB", "Best practices: The inheritance of NTFS access rights on shares should be disabled. Remotely changing inherited NTFS permissions will delete all access rights and make the share unusable." },
                        { "de-DE", "Best Practices: Die Vererbung von NTFS-Zugriffsrechten auf Freigaben sollte deaktiviert sein. Das Ändern vererbter NTFS-Berechtigungen aus der Ferne löscht alle Zugriffsrechte und macht die Freigabe unbrauchbar." }
                    }
                },
                {
                    ToolsSaraConfigurationCheckCustomShareExistenceLabel,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Check for shares" },
                        { "en-GB", "Check for shares" },
                        { "de-DE", "Auf Freigaben prüfen" }
                    }
                },
                {
                    ToolsSaraConfigurationCheckCustomShareExistenceDescription,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Check servers for the existence of shares. Administrative shares (C$, etc.) are ignored. Non-administrative shares can allow uncontrolled access to critical information." },
                        { "en-GB", "Check servers for the existence of shares. Administrative shares (C$, etc.) are ignored. Non-administrative shares can allow uncontrolled access to critical information." },
                        { "de-DE", "Server auf die Existenz von Freigaben prüfen. Administrative Freigaben (C$, etc.) werden ignoriert. Nicht-administrative Freigaben können unkontrollierten Zugriff auf kritische Informationen ermöglichen." }
                    }
                },
                {
                    ToolsSaraConfigurationCheckEveryoneFullControlLabel,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Check for files system share access right Everyone -> Full-Control" },
                        { "en-GB", "Check for files system share access right Everyone -> Full-Control" },
                        { "de-DE", "Auf Jeder -> Vollzugriff in den Freigabe-Zugriffsrechten prüfen" }
                    }
                },
                {
                    ToolsSaraConfigurationCheckEveryoneFullControlDescription,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Best Practices: The Everyone account should have a maximum of Change access rights to the share. With Full-Control access rights there is a risk that users with extended NTFS access rights could unknowingly cause damage." },
                        { "en-GB", "Best Practices: The Everyone account should have a maximum of Change access rights to the share. With Full-Control access rights there is a risk that users with extended NTFS access rights could unknowingly cause damage." },
                        { "de-DE", "Best Practices: Das Jeder-Konto sollte maximal Ändern-Zugriffsrecht auf der Freigabe haben. Bei Vollzugriff besteht das Risiko, dass bei erweiterten NTFS-Zugriffsrechten Anwender unbewusst Schaden anrichten können." }
                    }
                },
                {
                    ToolsSaraConfigurationCheckOpenShareLabel,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Identify “Open Shares”" },
                        { "en-GB", "Identify “Open Shares”" },
                        { "de-DE", "Identifiziere \"Offene Freigaben\"" }
                    }
                },
                {
                    ToolsSaraConfigurationCheckOpenShareDescription,
                    new Dictionary<string, string>
                    {
                        { "en-US", "All authenticated accounts (Active Directory and local) have at least read access rights to the information on the file system share. This can lead to uncontrolled data leakage." },
                        { "en-GB", "All authenticated accounts (Active Directory and local) have at least read access rights to the information on the file system share. This can lead to uncontrolled data leakage." },
                        { "de-DE", "Alle authentifizierten Konten (Active Directory und lokal) haben mindestens das Lese-Zugriffsrecht auf die Informationen der Dateisystem-Freigabe. Damit kann ein unkontrollierter Datenabfluss erfolgen." }
                    }
                },

                {
                    ToolsSaraGroupLabel,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Share Access-Rights Settings" },
                        { "en-GB", "Share Access-Rights Settings" },
                        { "de-DE", "Einstellungen für Freigabe-Zugriffsrechte" }
                    }
                },
                {
                    ToolsSaraGroupDescription,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Settings for the analysis of share access rights" },
                        { "en-GB", "Settings for the analysis of share access rights" },
                        { "de-DE", "Einstellungen für die Analyse der Freigabe-Zugrifffsrechte" }
                    }
                },
                {
                    ToolsAllReviewStartLabel,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Perform cleanup automatically" },
                        { "en-GB", "Perform cleanup automatically" },
                        { "de-DE", "Bereinigung automatisch durchführen" }
                    }
                },
                {
                    ToolsAllReviewSystemsLabel,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Evaluation rules" },
                        { "en-GB", "Evaluation rules" },
                        { "de-DE", "Bewertungsregeln" }
                    }
                },
                {
                    ToolsAllModificationStartLabel,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Stop at evaluation preview to check" },
                        { "en-GB", "Stop at evaluation preview to check" },
                        { "de-DE", "Bei 'Bewertungsvorschau' anhalten zum Prüfen" }
                    }
                },
                {
                    ToolsAllModificationStartDescription,
                    new Dictionary<string, string>
                    {
                        { "en-US", "The cleanup process is stopped with the preview. You can review all the problems found after the scoring rule. The changes are saved in an evaluation list and can be cleaned up manually later." },
                        { "en-GB", "The cleanup process is stopped with the preview. You can review all the problems found after the scoring rule. The changes are saved in an evaluation list and can be cleaned up manually later." },
                        { "de-DE", "Der Bereingungsprozess wird mit der Vorschau gestoppt. Sie können alle nach der Bewertungsregel gefundenen Probleme noch einmal überprüfen. Die Änderungen werden in einer Bewertungsliste abgespeichert und können später manuell bereinigt werden." }
                    }
                },
                {
                    ToolsAllModificationCommentLabel,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Comment" },
                        { "en-GB", "Comment" },
                        { "de-DE", "Kommentar" }
                    }
                },
                {
                    ToolsAllAccountResourceAnalyzersLabel,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Account Risk analyzers" },
                        { "en-GB", "Account Risk analyzers" },
                        { "de-DE", "Risiko-Analysen für Konten" }
                    }
                },
                {
                    ToolsAllMaxAdminFolderLevelLabel,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Maximum folder level for administration" },
                        { "en-GB", "Maximum folder level for administration" },
                        { "de-DE", "Maximale Ordner-Tiefe für die Administration" }
                    }
                },
                {
                    ToolsAllScanSettingsOverwriteLabel,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Overwrite the configured settings for all selected file system entry points" },
                        { "en-GB", "Overwrite the configured settings for all selected file system entry points" },
                        { "de-DE", "Konfigurierte Einstellungen für alle ausgewählten Filesystem-Einstiegspunkte überschreiben" }
                    }
                },
                {
                    ToolsAllScanSettingsMaximumScanDepthLabel,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Maximum scan depth" },
                        { "en-GB", "Maximum scan depth" },
                        { "de-DE", "Maximale Scantiefe" }
                    }
                },
                {
                    ToolsAllScanSettingsMaximumStoringDepthLabel,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Depth limit for full storing" },
                        { "en-GB", "Depth limit for full storing" },
                        { "de-DE", "Begrenzung der vollständigen Speicherung" }
                    }
                },
                {
                    ToolsAllSaveModificationDetailsLabel,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Minimize storage consumption and forego details" },
                        { "en-GB", "Minimize storage consumption and forego details" },
                        { "de-DE", "Speicherbedarf minimieren und auf Details verzichten" }
                    }
                },
                {
                    ToolsAllSaveModificationDetailsDescription,
                    new Dictionary<string, string>
                    {
                        { "en-US", "The display of the changes made is limited to the statistics and therefore uses significantly less database storage." },
                        { "en-GB", "The display of the changes made is limited to the statistics and therefore uses significantly less database storage." },
                        { "de-DE", "Die Anzeige der vorgenommenen Änderungen beschränkt sich auf die Statistik und verbraucht dadurch deutlich weniger Datenbankspeicher." }
                    }
                },
                {
                    ToolsAllResourceResourceAnalyzersLabel,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Resource analyzers" },
                        { "en-GB", "Resource analyzers" },
                        { "de-DE", "Ressource-Analysen" }
                    }
                },
                {
                    ToolsAllGroupsOwnerLabel,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Owner settings" },
                        { "en-GB", "Owner settings" },
                        { "de-DE", "Einstellungen für Besitzer" }
                    }
                },
                {
                    ToolsAllGroupsOwnerDescription,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Settings will be applied for owner analyses" },
                        { "en-GB", "Settings will be applied for owner analyses" },
                        { "de-DE", "Diese Einstellungen finden während der Analysen von Besitzern Anwendung" }
                    }
                },
                {
                    ToolsAllGroupsReviewLabel,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Automated Modification" },
                        { "en-GB", "Automated Modification" },
                        { "de-DE", "Automatische Bereinigung" }
                    }
                },
                {
                    ToolsAllGroupsReviewDescription,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Automatic cleanup includes the steps review and modification" },
                        { "en-GB", "Automatic cleanup includes the steps review and modification" },
                        { "de-DE", "Die automatische Bereinigung umfasst die Schritte Bewerten und Bereinigen" }
                    }
                },
                {
                    ToolsAllGroupsChildrenOwnerLabel,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Owner change settings" },
                        { "en-GB", "Owner change settings" },
                        { "de-DE", "Änderungen für Besitzer" }
                    }
                },
                {
                    ToolsAllGroupsChildrenOwnerDescription,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Settings will be applied for owner changes" },
                        { "en-GB", "Settings will be applied for owner changes" },
                        { "de-DE", "Diese Einstellungen finden während der Änderung von Besitzern Anwendung" }
                    }
                },
                {
                    ToolsAllGroupsCommonLabel,
                    new Dictionary<string, string>
                    {
                        { "en-US", "General settings" },
                        { "en-GB", "General settings" },
                        { "de-DE", "Allgemeine Einstellungen" }
                    }
                },

                {
                    ToolsAllGroupsAccountResourceAnalysisLabel,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Accounts Risk Assessment" },
                        { "en-GB", "Accounts Risk Assessment" },
                        { "de-DE", "Konten Risk-Assessment" }
                    }
                },
                {
                    ToolsAllGroupsAccountResourceAnalysisDescription,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Select additional risk analyses for the accounts to be scanned." },
                        { "en-GB", "Select additional risk analyses for the accounts to be scanned." },
                        { "de-DE", "Wählen Sie weitere Risiko-Analysen für die zu scannenden Konten aus." }
                    }
                },
                {
                    ToolsAllGroupsAccountListsLabel,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Account lists" },
                        { "en-GB", "Account lists" },
                        { "de-DE", "Konto-Listen" }
                    }
                },
                {
                    ToolsAllGroupsAccountListsDescription,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Configure lists of accounts to be ignored or to be considered." },
                        { "en-GB", "Configure lists of accounts to be ignored or to be considered." },
                        { "de-DE", "Konfigurieren Sie Listen von Konten, die ignoriert oder berücksichtigt werden sollen." }
                    }
                },
                {
                    ToolsAllGroupsMinimumAccessRightsLabel,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Required access rights" },
                        { "en-GB", "Required access rights" },
                        { "de-DE", "Erforderliche Zugriffsrechte" }
                    }
                },
                {
                    ToolsAllGroupsMinimumAccessRightsDescription,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Configure the accounts and their required access right." },
                        { "en-GB", "Configure the accounts and their required access right." },
                        { "de-DE", "Konfigurieren Sie die Konten und deren erforderlicher Zugriffsrecht." }
                    }
                },
                {
                    ToolsAllGroupsScanSettingsLabel,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Scan-Settings" },
                        { "en-GB", "Scan-Settings" },
                        { "de-DE", "Scan-Einstellungen" }
                    }
                },
                {
                    ToolsAllGroupsScanSettingsDescription,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Settings for file system entry points" },
                        { "en-GB", "Settings for file system entry points" },
                        { "de-DE", "Einstellungen für Filesystem-Einstiegspunkte" }
                    }
                },
                {
                    ToolsAllGroupsResourceResourceAnalysisLabel,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Resource Risk Assessment" },
                        { "en-GB", "Resource Risk Assessment" },
                        { "de-DE", "Ressourcen Risk-Assessment" }
                    }
                },
                {
                    ToolsAllGroupsResourceResourceAnalysisDescription,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Select additional risk analyses for the resources to be scanned." },
                        { "en-GB", "Select additional risk analyses for the resources to be scanned." },
                        { "de-DE", "Wählen Sie weitere Risiko-Analysen für die zu scannenden Ressourcen aus." }
                    }
                },
                {
                    ToolsTasksScanResourcesName,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Capture resources" },
                        { "en-GB", "Capture resources" },
                        { "de-DE", "Ressourcen erfassen" }
                    }
                },
                {
                    ToolsTasksScanResourcesDescription,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Read all relevant information of the configured resources." },
                        { "en-GB", "Read in all relevant information of the configured resources." },
                        { "de-DE", "Einlesen aller relevanter Informationen der konfigurierten Ressourcen." }
                    }
                },
                {
                    ToolsTasksScanAccountsName,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Analyze unknown accounts" },
                        { "en-GB", "Analyze unknown accounts" },
                        { "de-DE", "Unbekannte Konten analysieren" }
                    }
                },
                {
                    ToolsTasksScanAccountsDescription,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Read all relevant information about unknown referenced accounts." },
                        { "en-GB", "Read all relevant information about unknown referenced accounts." },
                        { "de-DE", "Einlesen aller relevanter Informationen über unbekannte Kontenverweise." }
                    }
                },
                {
                    ToolsTasksAnalyzerAccountsName,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Analyze accounts" },
                        { "en-GB", "Analyze accounts" },
                        { "de-DE", "Konten analysieren" }
                    }
                },
                {
                    ToolsTasksAnalyzerAccountsDescription,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Analyze the captured resources. Extract and process all relevant information about accounts." },
                        { "en-GB", "Analyze the captured resources. Extract and process all relevant information about accounts." },
                        { "de-DE", "Alle eingelesenen Ressourcen analysieren. Die für Konten relevanten Informationen extrahieren und verarbeiten." }
                    }
                },
                {
                    ToolsTasksAnalyzerAccountsProgressAnalysis,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Account generation: {0} account(s) processed" },
                        { "en-GB", "Account generation: {0} account(s) processed" },
                        { "de-DE", "Konto-Erzeugung: {0} Konten verarbeitet" }
                    }
                },
                {
                    ToolsTasksAnalyzerAccountsProgressRelations,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Account relation analysis: {0} account(s) processed" },
                        { "en-GB", "Account relation analysis: {0} account(s) processed" },
                        { "de-DE", "Analyse der Konto-Beziehungen: {0} Konten verarbeitet" }
                    }
                },
                {
                    ToolsTasksAnalyzerActiveDirectoryExportName,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Export data" },
                        { "en-GB", "Export data" },
                        { "de-DE", "Daten-Export" }
                    }
                },
                {
                    ToolsTasksAnalyzerActiveDirectoryExportDescription,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Export all recorded data of the imported Active Directory resources." },
                        { "en-GB", "Export all recorded data of the imported Active Directory resources." },
                        { "de-DE", "Alle erfassten Daten der eingelesenen Active Directory-Ressourcen exportieren." }
                    }
                },
                {
                    ToolsTasksAnalyzerFileSystemExportName,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Export data" },
                        { "en-GB", "Export data" },
                        { "de-DE", "Daten-Export" }
                    }
                },
                {
                    ToolsTasksAnalyzerFileSystemExportDescription,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Export all captured data from the imported file system resources." },
                        { "en-GB", "Export all captured data from the imported file system resources." },
                        { "de-DE", "Alle erfassten Daten der eingelesenen Dateisystem-Ressourcen exportieren." }
                    }
                },
                {
                    ToolsTasksAnalyzerCreatorOwnerName,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Analyze creator owner" },
                        { "en-GB", "Analyze creator owner" },
                        { "de-DE", "Ersteller-Besitzer analysieren" }
                    }
                },
                {
                    ToolsTasksAnalyzerCreatorOwnerDescription,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Identify all account references to the creator owner." },
                        { "en-GB", "Identify all account references to the creator owner." },
                        { "de-DE", "Alle Konto-Verweise auf den Ersteller-Besitzer identifizieren." }
                    }
                },
                {
                    ToolsTasksAnalyzerUnresolvedAccountsName,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Analyze Unknown Accounts" },
                        { "en-GB", "Analyze Unknown Accounts" },
                        { "de-DE", "Verwaiste Konten analysieren" }
                    }
                },
                {
                    ToolsTasksAnalyzerUnresolvedAccountsDescription,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Analyze all account references and identify all unknown SIDs." },
                        { "en-GB", "Analyze all account references and identify all unkown SIDs." },
                        { "de-DE", "Alle Konto-Verweise analysieren und verwaiste SIDs identifizieren." }
                    }
                },
                {
                    ToolsTasksAnalyzerOwnerName,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Analyze Owner Accounts" },
                        { "en-GB", "Analyze Owner Accounts" },
                        { "de-DE", "Besitzer-Konten analysieren" }
                    }
                },
                {
                    ToolsTasksAnalyzerOwnerDescription,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Analyze all owner account references to match the configured criterias." },
                        { "en-GB", "Analyse all owner account references to match the configured criterias." },
                        { "de-DE", "Alle Besitzer-Konto analysieren ob sie den konfigurierten Kriterien entsprechen." }
                    }
                },
                {
                    ToolsTasksAnalyzerBrokenInheritanceName,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Analyze inheritance" },
                        { "en-GB", "Analyze inheritance" },
                        { "de-DE", "Analyse der Vererbung" }
                    }
                },
                {
                    ToolsTasksAnalyzerBrokenInheritanceDescription,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Analyze all folders below administrated folders for deactivated inheritance." },
                        { "en-GB", "Analyze all folders below administrated folders for deactivated inheritance." },
                        { "de-DE", "Alle Ordner unterhalb der administrierten Ordner auf deaktiverte Vererbung analysieren." }
                    }
                },
                {
                    ToolsTasksAnalyzerListAccessName,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Analyze list access rights" },
                        { "en-GB", "Analyze list access rights" },
                        { "de-DE", "Analyse der List-Berechtigungen" }
                    }
                },
                {
                    ToolsTasksAnalyzerListAccessDescription,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Analyze all administrated folders for missing or obsolet list access rights." },
                        { "en-GB", "Analyze all administrated folders for missing or obsolet list access rights." },
                        { "de-DE", "Alle administrierten Ordner auf fehlende oder überflüssige Listberechtigungen analysieren." }
                    }
                },
                {
                    ToolsTasksAnalyzerRedundantUserAccessRightsName,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Analyze redundant user access rights" },
                        { "en-GB", "Analyze redundant user access rights" },
                        { "de-DE", "Analyse der redundanten Benutzerzugriffsrechte" }
                    }
                },
                {
                    ToolsTasksAnalyzerRedundantUserAccessRightsDescription,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Analyze all folders for redundant and direct user access rights." },
                        { "en-GB", "Analyze all folders for redundant and direct user access rights." },
                        { "de-DE", "Alle Ordner auf redundante und direkte Zugriffsrechte von Benutzern analysieren." }
                    }
                },
                {
                    ToolsTasksAnalyzerMinimumAccountAccessRightsName,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Analyze required account access rights" },
                        { "en-GB", "Analyze required account access rights" },
                        { "de-DE", "Analyse der erforderlichen Kontozugriffsrechte" }
                    }
                },
                {
                    ToolsTasksAnalyzerMinimumAccountAccessRightsDescription,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Analyze all folders for required direct or indirect account access rights." },
                        { "en-GB", "Analyze all folders for required direct or indirect account access rights." },
                        { "de-DE", "Alle Ordner auf erforderliche direkte oder indirekte Zugriffsrechte von Konten analysieren." }
                    }
                },
                {
                    ToolsTasksAnalyzerDirectUserAccessRightsName,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Analyze direct user access rights" },
                        { "en-GB", "Analyze direct user access rights" },
                        { "de-DE", "Analyse der direkten Benutzerzugriffsrechte" }
                    }
                },
                {
                    ToolsTasksAnalyzerDirectUserAccessRightsDescription,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Analyze all folders for direct user access rights." },
                        { "en-GB", "Analyze all folders for direct user access rights." },
                        { "de-DE", "Alle Ordner auf direkte Zugriffsrechte von Benutzern analysieren." }
                    }
                },
                {
                    ToolsTasksAnalyzerShareAccessRightsName,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Analyze share access rights" },
                        { "en-GB", "Analyze share access rights" },
                        { "de-DE", "Analyse der Freigabe-Zugriffsrechte" }
                    }
                },
                {
                    ToolsTasksAnalyzerShareAccessRightsDescription,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Analyze the share and underlying NTFS access rights." },
                        { "en-GB", "Analyze the share and underlying NTFS access rights." },
                        { "de-DE", "Die Zugriffsrechte von Freigaben und der dahinter liegenden NTFS-Verzeichnisse analysieren." }
                    }
                },
                {
                    ToolsTasksStartReviewName,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Review analysis results" },
                        { "en-GB", "Review analysis results" },
                        { "de-DE", "Analyseergebnisse bewerten" }
                    }
                },
                {
                    ToolsTasksStartReviewDescription,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Evaluates all results of the analysis results automatically." },
                        { "en-GB", "Evaluates all results of the analysis results automatically." },
                        { "de-DE", "Bewertet alle Ergebnisse der Analyseergebnisse automatisch." }
                    }
                },
                {
                    ToolsTasksStartModificationName,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Prepare modification" },
                        { "en-GB", "Prepare modification" },
                        { "de-DE", "Änderungen vorbereiten" }
                    }
                },
                {
                    ToolsTasksStartModificationDescription,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Prepares the modification for all reviewed results." },
                        { "en-GB", "Prepares the modification for all reviewed results." },
                        { "de-DE", "Bereitet die Änderungen für alle bewerteten Ergebnisse vor." }
                    }
                },
                {
                    ToolsAllParameterErrorWrongDataType,
                    new Dictionary<string, string>
                    {
                        { "en-US", "The value has an incorrect data type. A {0} is expected, a {1} is configured." },
                        { "en-GB", "The value has an incorrect data type. A {0} is expected, a {1} is configured." },
                        { "de-DE", "Der Wert hat einen falschen Datentyp. Erwartet wird ein {0}, konfiguriert ist ein {1}." }
                    }
                },
                {
                    ToolsAllParameterErrorNumberLessThenMinimum,
                    new Dictionary<string, string>
                    {
                        { "en-US", "The value {0} is less than the minimum allowed value {1}." },
                        { "en-GB", "The value {0} is less than the minimum allowed value {1}." },
                        { "de-DE", "Der Wert {0} ist kleiner als der minimal zul�ssige Wert {1}."}
                    }
                },
                {
                    ToolsAllParameterErrorNumberGreaterThenMaximum,
                    new Dictionary<string, string>
                    {
                        { "en-US", "The value {0} is greater than the maximum allowed value {1}." },
                        { "en-GB", "The value {0} is greater than the maximum allowed value {1}." },
                        { "de-DE", "Der Wert {0} ist gr��er als der maximal zul�ssige Wert {1}."}
                    }
                },
                {
                    ToolsAllParameterErrorStringLengthLessThenMinimum,
                    new Dictionary<string, string>
                    {
                        { "en-US", "The value length {0} is less than the minimum allowed value {1}." },
                        { "en-GB", "The value length {0} is less than the minimum allowed value {1}." },
                        { "de-DE", "Die Wert-L�nge {0} ist kleiner als der minimal zul�ssige Wert {1}."}
                    }
                },
                {
                    ToolsAllParameterErrorStringLengthGreaterThenMaximum,
                    new Dictionary<string, string>
                    {
                        { "en-US", "The value length {0} is greater than the maximum allowed value {1}." },
                        { "en-GB", "The value length {0} is greater than the maximum allowed value {1}." },
                        { "de-DE", "Die Wert-L�nge {0} ist gr��er als der maximal zul�ssige Wert {1}."}
                    }
                },
                {
                    ToolsAllParameterErrorStringPatternNotMatched,
                    new Dictionary<string, string>
                    {
                        { "en-US", "The value does not match to the required pattern." },
                        { "en-GB", "The value does not match to the required pattern." },
                        { "de-DE", "Der Wert entspricht nicht dem erforderlichen Muster."}
                    }
                },
                {
                    ToolsAllParameterErrorCultureNameUnknown,
                    new Dictionary<string, string>
                    {
                        { "en-US", "The culture name is unknown." },
                        { "en-GB", "The culture name is unknown." },
                        { "de-DE", "Der Kultur-Name ist unbekannt."}
                    }
                },
                {
                    ToolsAllParameterErrorListLengthLessThenMinimum,
                    new Dictionary<string, string>
                    {
                        { "en-US", "The number of {0} configured elements is less than the minimum number of {1} required elements." },
                        { "en-GB", "The number of {0} configured elements is less than the minimum number of {1} required elements." },
                        { "de-DE", "Die Anzahl der {0} konfigurierten Elemente ist kleiner als die Anzahl der minimal {1} erforderlichen Elemente."}
                    }
                },
                {
                    ToolsAllParameterErrorListLengthGreaterThenMaximum,
                    new Dictionary<string, string>
                    {
                        { "en-US", "The number of {0} configured elements is greater than the maximum number of {1} required elements." },
                        { "en-GB", "The number of {0} configured elements is greater than the maximum number of {1} required elements." },
                        { "de-DE", "Die Anzahl der {0} konfigurierten Elemente ist gr��er als die Anzahl der maximal {1} erforderlichen Elemente."}
                    }
                },
                {
                    ToolsAllParameterErrorListElementWrongDataType,
                    new Dictionary<string, string>
                    {
                        { "en-US", "The element value has an incorrect data type. A {0} is expected, a {1} is configured." },
                        { "en-GB", "The element value has an incorrect data type. A {0} is expected, a {1} is configured." },
                        { "de-DE", "Der Element-Wert hat einen falschen Datentyp. Erwartet wird ein {0}, konfiguriert ist ein {1}." }
                    }
                },
                {
                    ToolsAllParameterErrorListElementsWrongDataType,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Not all list elements have the expected data type {0}." },
                        { "en-GB", "Not all list elements have the expected data type {0}." },
                        { "de-DE", "Nicht alle Listen-Elemente haben den erwarteten Datentyp {0}." }
                    }
                },
                {
                    ToolsAllParameterErrorUriMissingTechnologyIds,
                    new Dictionary<string, string>
                    {
                        { "en-US", "Technologies must be defined to verify the URI." },
                        { "en-GB", "Technologies must be defined to verify the URI." },
                        { "de-DE", "F�r die �berpr�fung der URI m�ssen Technologien definiert sein." }
                    }
                },
                {
                    ToolsAllParameterErrorUriTechnologyIdNotSupported,
                    new Dictionary<string, string>
                    {
                        { "en-US", "The URI cannot be verified because the specified technology with id {0} is unknown." },
                        { "en-GB", "The URI cannot be verified because the specified technology with id {0} is unknown." },
                        { "de-DE", "Die URI kann nicht �berpr�ft werden, da die angegebene Technologie mit der Id {0} unbekannt ist." }
                    }
                },
                {
                    ToolsAllParameterErrorUriInvalidFormat,
                    new Dictionary<string, string>
                    {
                        { "en-US", "The URI does not have a valid format." },
                        { "en-GB", "The URI does not have a valid format." },
                        { "de-DE", "Die URI hat kein g�ltiges Format." }
                    }
                },
                {
                    ToolsAllParameterErrorAccountNotResolvable,
                    new Dictionary<string, string>
                    {
                        { "en-US", "The account was not found." },
                        { "en-GB", "The account was not found." },
                        { "de-DE", "Das Konto wurde nicht gefunden."}
                    }
                },
                {
                    ToolsAllParameterErrorNullValueNotAllowed,
                    new Dictionary<string, string>
                    {
                        { "en-US", "The value is undefined." },
                        { "en-GB", "The value is undefined." },
                        { "de-DE", "Der Wert ist undefiniert."}
                    }
                },
                {
                    ToolsAllParameterErrorEmptyAccountList,
                    new Dictionary<string, string>
                    {
                        { "en-US", "The account list is empty." },
                        { "en-GB", "The account list is empty." },
                        { "de-DE", "Die Kontoliste ist leer."}
                    }
                },
                {
                    ToolsAllParameterErrorAccessCategoryUndefined,
                    new Dictionary<string, string>
                    {
                        { "en-US", "No access category has been defined." },
                        { "en-GB", "No access category has been defined." },
                        { "de-DE", "Es wurde keine Zugriffs-Kategorie definiert."}
                    }
                },
                {
                    ToolsAllParameterErrorAccountUndefined,
                    new Dictionary<string, string>
                    {
                        { "en-US", "No account has been defined." },
                        { "en-GB", "No account has been defined." },
                        { "de-DE", "Es wurde kein Konto definiert."}
                    }
                }
            };
        }
    }
}
