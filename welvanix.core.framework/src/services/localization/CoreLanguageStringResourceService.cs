/*
 * Holds a fixed table of user-facing texts in three cultures and hands it to a shared
 * language-string registry when the service loads. Public Int32 constants act as message keys. The
 * constructor builds an outer dictionary from each key to an inner dictionary that maps a culture
 * name (en-US, en-GB or de-DE) to the text for that culture. Some of these texts are composite
 * format strings with numbered placeholders. The table is complete once construction ends; Load
 * then calls base.Load and passes the table to the injected ILanguageStrings instance through
 * RegisterLanguageStrings.
 */
using System;
using System.Collections.Generic;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.localization;

namespace welvanix.core.framework.services.localization
{
	#pragma warning disable 1591
	/// <summary>
	/// Sealed service whose only work is to own the message table and register it during Load. The
	/// keys fall into numeric bands: 101xx for license messages, 102xx for storage-service
	/// messages, 103xx for health-service messages, 11000 to 11132 for well-known account and group
	/// names, and 11200 for a display-name pattern. A new key needs a number that no other constant
	/// here uses, because the dictionary initializer adds entries by key and a repeated key makes
	/// the constructor throw.
	/// </summary>
	public sealed class CoreLanguageStringResourceService : Service
	{
		/// <summary>
		/// The license band starts at 10100. In every culture, the stored text for this key is word
		/// for word the same as the text for CoreLicenseNotValid (10104). They are still separate
		/// keys, so callers can tell the two cases apart by number while users see the same
		/// message.
		/// </summary>
		public const Int32 CoreLicenseNotValidUnspecific							= 10100;
		/// <summary>
		/// The text has one placeholder, {0}, after a colon. For example, formatting the en-US text
		/// with the argument "expired" gives "Failed to add license: expired". If String.Format
		/// gets this text with no argument, it throws FormatException.
		/// </summary>
		public const Int32 CoreLicenseAddingFailed									= 10101;
		/// <summary>
		/// Plain message with no placeholders, so it can be shown as stored without any formatting
		/// step.
		/// </summary>
		public const Int32 CoreLicenseMaintenanceExpired							= 10102;
		/// <summary>
		/// Plain message with no placeholders. The German text keeps the same meaning as the
		/// English one, that the license does not match the current environment.
		/// </summary>
		public const Int32 CoreLicenseScopeMismatch									= 10103;
		/// <summary>
		/// Last key in the license band. The band runs from 10100 to 10104 with no gaps, so the
		/// next free number in this band is 10105.
		/// </summary>
		public const Int32 CoreLicenseNotValid										= 10104;

		/// <summary>
		/// The storage band starts at 10200. Names in this band carry an Info, Error or Warning
		/// part. The stored texts hold no severity word, so the name of the constant is the only
		/// place where that kind is recorded.
		/// </summary>
		public const Int32 CoreStorageInfoServiceStartup							= 10200;
		/// <summary>
		/// Plain text with no placeholders, in the same form as the other Info keys of this band.
		/// </summary>
		public const Int32 CoreStorageInfoLoadingConfiguration						= 10201;
		/// <summary>
		/// No placeholders. The English texts end with an exclamation mark and the German text ends
		/// with a period, so the punctuation differs by culture.
		/// </summary>
		public const Int32 CoreStorageErrorNoDatabaseConfiguration					= 10202;
		/// <summary>
		/// Plain text with no placeholders. It pairs with the error key 10204, which adds the
		/// failure detail.
		/// </summary>
		public const Int32 CoreStorageInfoValidatingConfiguration					= 10203;
		/// <summary>
		/// Takes one argument, {0}, after a colon. For example, "timeout" yields "Error while
		/// validating or applying database configuration: timeout" in en-US, and the German text
		/// puts the argument in the same place.
		/// </summary>
		public const Int32 CoreStorageErrorValidatingConfiguration					= 10204;
		/// <summary>
		/// Plain text with no placeholders.
		/// </summary>
		public const Int32 CoreStorageInfoServiceActivated							= 10205;
		/// <summary>
		/// Plain text with no placeholders. The German text uses "beendet" where the English texts
		/// say "stopped".
		/// </summary>
		public const Int32 CoreStorageInfoServiceStopped							= 10206;
		/// <summary>
		/// Plain text with no placeholders.
		/// </summary>
		public const Int32 CoreStorageInfoTestingConfiguration						= 10207;
		/// <summary>
		/// Plain text with no placeholders. It covers the configuration as a whole, while 10211
		/// stores a separate text for the database engine configuration.
		/// </summary>
		public const Int32 CoreStorageInfoConfigurationValid						= 10208;
		/// <summary>
		/// One placeholder, {0}, for the error detail. For example, "login denied" gives "Error
		/// while connecting the database: login denied".
		/// </summary>
		public const Int32 CoreStorageErrorConnectionFailed							= 10209;
		/// <summary>
		/// Starts with the same text as CoreStorageErrorConnectionFailed and adds a sentence saying
		/// the default database is tried next. {0} comes before that sentence, so "login denied"
		/// gives "Error while connecting the database: login denied. Retry to connect to default
		/// database."
		/// </summary>
		public const Int32 CoreStorageWarningConnectionFailed						= 10210;
		/// <summary>
		/// Plain text with no placeholders. It is separate from 10208, so callers pick the key by
		/// which check passed.
		/// </summary>
		public const Int32 CoreStorageInfoEngineConfigurationValid					= 10211;
		/// <summary>
		/// No placeholders. This is the error counterpart of 10208 and 10211 and carries no detail
		/// argument.
		/// </summary>
		public const Int32 CoreStorageErrorConfigurationInvalid						= 10212;
		/// <summary>
		/// Plain text with no placeholders.
		/// </summary>
		public const Int32 CoreStorageInfoCreatingNewDatabase						= 10213;
		/// <summary>
		/// No placeholders. The text itself tells the user that the storage service restarts, in
		/// every culture.
		/// </summary>
		public const Int32 CoreStorageWarningReconnectFailed						= 10214;
		/// <summary>
		/// One placeholder, {0}, after a colon for the failure detail, in the same position in all
		/// three cultures.
		/// </summary>
		public const Int32 CoreStorageErrorCreateOrReconnectFailed					= 10215;
		/// <summary>
		/// No placeholders. The German text names SQL command execution, while the English texts
		/// say only command execution.
		/// </summary>
		public const Int32 CoreStorageErrorFatalHardwareOrSoftwareFailure			= 10216;
		/// <summary>
		/// {0} is followed by a literal percent sign inside parentheses, and the caller passes the
		/// number alone. For example, 7 gives "Low free diskspace (7%)". The % sits outside the
		/// braces, so it is printed as text and does not scale the value: passing 0.07 prints
		/// "0.07%".
		/// </summary>
		public const Int32 CoreStorageWarningLowStorageDiskSpace					= 10217;
		/// <summary>
		/// Two placeholders in order: {0} for the configured user and {1} for the error detail. For
		/// example, ("svc", "bad password") gives "Failed to logon configured database user svc:
		/// bad password". The German text keeps the same order, so the arguments need no reordering
		/// per culture.
		/// </summary>
		public const Int32 CoreStorageErrorFailedToLogonDatabaseUser				= 10218;
		/// <summary>
		/// {0} is the current step and {1} is the total number of steps. For example, 3 and 12 give
		/// "... (step 3 of 12 is being processed)". The German text keeps both numbers in the same
		/// order.
		/// </summary>
		public const Int32 CoreStorageWarningSetupDatabaseSchemas					= 10219;
		/// <summary>
		/// Adds a third placeholder, {2}, after a colon inside the parentheses. Passing only two
		/// arguments to String.Format with this text throws FormatException, so a caller with only
		/// the step numbers should use 10219 instead.
		/// </summary>
		public const Int32 CoreStorageWarningSetupDatabaseSchemasDetails			= 10220;

		/// <summary>
		/// The health band starts at 10300. Its three texts name no particular service, unlike the
		/// storage texts 10200, 10205 and 10206, which say "storage service".
		/// </summary>
		public const Int32 CoreHealthInfoServiceStartup								= 10300;
		/// <summary>
		/// Plain text with no placeholders. It is the health-band counterpart of 10205.
		/// </summary>
		public const Int32 CoreHealthInfoServiceActivated							= 10301;
		/// <summary>
		/// Plain text with no placeholders. It is the health-band counterpart of 10206.
		/// </summary>
		public const Int32 CoreHealthInfoServiceStopped								= 10302;

		/// <summary>
		/// The account-name band starts at 11000 and each key maps to a display name. The earlier
		/// keys have German translations. From 11071 onward, the German text is the same as the
		/// English text.
		/// </summary>
		public const Int32 CoreWellknownAccountNameEveryone							= 11000;
		/// <summary>
		/// German text "Authentifizierte Benutzer". Both English cultures share one spelling, as
		/// they do for every key in this band.
		/// </summary>
		public const Int32 CoreWellknownAccountNameAuthenticatedUsers				= 11001;
		public const Int32 CoreWellknownAccountNameNullAuthority					= 11002;
		/// <summary>
		/// German text "Niemand". No placeholders, as with every key in the account-name band.
		/// </summary>
		public const Int32 CoreWellknownAccountNameNobody							= 11003;
		public const Int32 CoreWellknownAccountNameWorldAuthority					= 11004;
		/// <summary>
		/// German text "Lokale Autorität". The English texts are the same in both English cultures.
		/// </summary>
		public const Int32 CoreWellknownAccountNameLocalAuthority					= 11005;
		public const Int32 CoreWellknownAccountNameLocal							= 11006;
		/// <summary>
		/// German text "Konsole". No placeholders.
		/// </summary>
		public const Int32 CoreWellknownAccountNameConsole							= 11007;
		/// <summary>
		/// German texts in this group join the words with a space, e.g. "Ersteller Besitzer" for
		/// this key and "Ersteller Gruppe" for 11009.
		/// </summary>
		public const Int32 CoreWellknownAccountNameCreatorOwner 					= 11008;
		public const Int32 CoreWellknownAccountNameCreatorGroup						= 11009;
		/// <summary>
		/// German text "Lokales System". No placeholders.
		/// </summary>
		public const Int32 CoreWellknownAccountNameLocalSystem						= 11010;
		public const Int32 CoreWellknownAccountNameCreatorAuthority					= 11011;
		/// <summary>
		/// German text "Ersteller Besitzer Server", built the same way as 11008 with "Server"
		/// appended.
		/// </summary>
		public const Int32 CoreWellknownAccountNameCreatorOwnerServer				= 11012;
		public const Int32 CoreWellknownAccountNameCreatorGroupServer				= 11013;
		public const Int32 CoreWellknownAccountNameOwnerRights						= 11014;
		/// <summary>
		/// German text "Uneindeutige Identität" for the English "Non-unique Authority".
		/// </summary>
		public const Int32 CoreWellknownAccountNameNonUniqueAuthority				= 11015;
		/// <summary>
		/// German text "NT Autorität", which keeps the NT part untranslated.
		/// </summary>
		public const Int32 CoreWellknownAccountNameNTAuthority						= 11016;
		/// <summary>
		/// German text "DFÜ" for the English "Dialup".
		/// </summary>
		public const Int32 CoreWellknownAccountNameDialup							= 11017;
		public const Int32 CoreWellknownAccountNameNetwork							= 11018;
		/// <summary>
		/// German text "Stapelverarbeitung" for the English "Batch".
		/// </summary>
		public const Int32 CoreWellknownAccountNameBatch							= 11019;
		public const Int32 CoreWellknownAccountNameInteractive						= 11020;
		/// <summary>
		/// German text "Lokale Anmeldung" for the English "Logon Session".
		/// </summary>
		public const Int32 CoreWellknownAccountNameLogonSession						= 11021;
		public const Int32 CoreWellknownAccountNameService							= 11022;
		public const Int32 CoreWellknownAccountNameAnonymous						= 11023;
		/// <summary>
		/// The text is "Proxy" in all three cultures, so German output is the same as English here.
		/// </summary>
		public const Int32 CoreWellknownAccountNameProxy							= 11024;
		/// <summary>
		/// Both this key and CoreWellknownAccountNameDomainControllers (11041) show "Domain
		/// Controllers" in English. Only the German texts differ ("Domänencontroller" versus
		/// "Domänen-Controller"). An English display therefore can't tell the two apart, and
		/// callers need the key to distinguish them.
		/// </summary>
		public const Int32 CoreWellknownAccountNameAllDomainControllers				= 11025;
		/// <summary>
		/// German text "Selbst" for the English "Principal Self".
		/// </summary>
		public const Int32 CoreWellknownAccountNamePrincipalSelf					= 11026;
		public const Int32 CoreWellknownAccountNameRestrictedCode					= 11027;
		/// <summary>
		/// German text "Terminal-Server Benutzer". The English text has no hyphen.
		/// </summary>
		public const Int32 CoreWellknownAccountNameTerminalServerUsers				= 11028;
		public const Int32 CoreWellknownAccountNameRemoteInteractiveLogon			= 11029;
		/// <summary>
		/// German text "Diese Organisation". Key 11031 adds "IIS" to the same words in every
		/// culture.
		/// </summary>
		public const Int32 CoreWellknownAccountNameThisOrganization					= 11030;
		public const Int32 CoreWellknownAccountNameThisOrganizationIIS				= 11031;
		/// <summary>
		/// German text "Netzwerkdienst" for the English "Network Service".
		/// </summary>
		public const Int32 CoreWellknownAccountNameNetworkService					= 11032;
		/// <summary>
		/// The same text in all three cultures. From here to 11036, the German text repeats the
		/// English text.
		/// </summary>
		public const Int32 CoreWellknownAccountNameCompoundedAuthentication			= 11033;
		public const Int32 CoreWellknownAccountNameClaimsValid						= 11034;
		/// <summary>
		/// The longest constant name in the band. The text "Enterprise Read-only Domain
		/// Controllers" is the same in every culture.
		/// </summary>
		public const Int32 CoreWellknownAccountNameEnterpriseReadOnlyDomainControllers = 11035;
		/// <summary>
		/// The text is the upper-case "KRBTGT" in every culture.
		/// </summary>
		public const Int32 CoreWellknownAccountNameKRBTGT 							= 11036;
		/// <summary>
		/// From 11037 to 11041, the German texts use a "Domänen-" prefix, e.g. "Domänen-Benutzer"
		/// for 11038.
		/// </summary>
		public const Int32 CoreWellknownAccountNameDomainAdministrators 			= 11037;
		public const Int32 CoreWellknownAccountNameDomainUsers 						= 11038;
		public const Int32 CoreWellknownAccountNameDomainGuests 					= 11039;
		public const Int32 CoreWellknownAccountNameDomainComputers 					= 11040;
		/// <summary>
		/// Shares its English text with 11025; see the note there. Only the German hyphenation
		/// differs.
		/// </summary>
		public const Int32 CoreWellknownAccountNameDomainControllers 				= 11041;
		/// <summary>
		/// German text "Zertifikats-Herausgeber" for the English "Certificate Publishers".
		/// </summary>
		public const Int32 CoreWellknownAccountNameCertificatePublishers 			= 11042;
		public const Int32 CoreWellknownAccountNameSchemaAdmintrators 				= 11043;
		/// <summary>
		/// German text "Enterprise-Administratoren", which keeps "Enterprise" in English.
		/// </summary>
		public const Int32 CoreWellknownAccountNameEnterpriseAdministrators 		= 11044;
		public const Int32 CoreWellknownAccountNameGroupPolicyCreatorOwners 		= 11045;
		/// <summary>
		/// From 11046 to 11053, the German texts repeat the English ones, except 11048, which has
		/// "Geschützte Benutzer".
		/// </summary>
		public const Int32 CoreWellknownAccountNameReadOnlyDomainControllers 		= 11046;
		public const Int32 CoreWellknownAccountNameCloneableDomainControllers 		= 11047;
		/// <summary>
		/// German text "Geschützte Benutzer". It is the only translated German text between 11046
		/// and 11053.
		/// </summary>
		public const Int32 CoreWellknownAccountNameProtectedUsers					= 11048;
		public const Int32 CoreWellknownAccountNameKeyAdministrators				= 11049;
		public const Int32 CoreWellknownAccountNameEnterpriseKeyAdministrators		= 11050;
		/// <summary>
		/// The text "RAS and IAS Servers" keeps the English "and" in the German culture as well.
		/// </summary>
		public const Int32 CoreWellknownAccountNameRasAndIasServers					= 11051;
		public const Int32 CoreWellknownAccountNameAllowedRodcPasswordReplicationGroup = 11052;
		public const Int32 CoreWellknownAccountNameDeniedRodcPasswordReplicationGroup = 11053;
		/// <summary>
		/// Start of the local group names 11054 to 11062. Each of them has a German translation,
		/// e.g. "Administratoren" and "Benutzer".
		/// </summary>
		public const Int32 CoreWellknownAccountNameAdministrators 					= 11054;
		public const Int32 CoreWellknownAccountNameUsers 							= 11055;
		/// <summary>
		/// German text "Gäste" for the English "Guests".
		/// </summary>
		public const Int32 CoreWellknownAccountNameGuests 							= 11056;
		/// <summary>
		/// German text "Hauptbenutzer" for the English "Power Users".
		/// </summary>
		public const Int32 CoreWellknownAccountNamePowerUsers 						= 11057;
		/// <summary>
		/// From 11058 to 11061, the German texts use an "-Operatoren" suffix, e.g.
		/// "Konto-Operatoren" for this key.
		/// </summary>
		public const Int32 CoreWellknownAccountNameAccountOperators 				= 11058;
		public const Int32 CoreWellknownAccountNameServerOperators 					= 11059;
		public const Int32 CoreWellknownAccountNamePrintOperators 					= 11060;
		public const Int32 CoreWellknownAccountNameBackupOperators 					= 11061;
		/// <summary>
		/// German text "Replikatoren". This is the last key of the fully translated local group
		/// names.
		/// </summary>
		public const Int32 CoreWellknownAccountNameReplicators 						= 11062;
		/// <summary>
		/// These texts contain a backslash, written as \\ in the C# literal, so the stored value
		/// holds a single backslash, e.g. Builtin\Pre-Windows 2000 Compatible Access. For 11063 to
		/// 11070, the German texts use the prefix VORDEFINIERT instead of Builtin.
		/// </summary>
		public const Int32 CoreWellknownAccountNameBuiltinPreWindows2000CompatibleAccess = 11063;
		/// <summary>
		/// German text "VORDEFINIERT\Remote Desktop Benutzer", with one backslash in the stored
		/// value.
		/// </summary>
		public const Int32 CoreWellknownAccountNameBuiltinRemoteDesktopUsers 		= 11064;
		public const Int32 CoreWellknownAccountNameBuiltinNetworkConfigurationOperators = 11065;
		public const Int32 CoreWellknownAccountNameBuiltinIncomingForestTrustBuilders = 11066;
		/// <summary>
		/// German text "VORDEFINIERT\Leistungsmonitor-Benutzer". The part after the backslash is
		/// translated.
		/// </summary>
		public const Int32 CoreWellknownAccountNameBuiltinPerformanceMonitorUsers 	= 11067;
		public const Int32 CoreWellknownAccountNameBuiltinPerformanceLogUsers 		= 11068;
		public const Int32 CoreWellknownAccountNameBuiltinWindowsAuthorizationAccessGroup = 11069;
		/// <summary>
		/// German text "VORDEFINIERT\Terminal Server Lizenz Server". This is the last key whose
		/// German text uses the VORDEFINIERT prefix.
		/// </summary>
		public const Int32 CoreWellknownAccountNameBuiltinTerminalServerLicenseServers = 11070;
		/// <summary>
		/// First key whose German text is the same as the English text. That holds for every
		/// account key from here up to 11132. Here the German text keeps the prefix Builtin.
		/// </summary>
		public const Int32 CoreWellknownAccountNameBuiltinDistributedCOMUsers 		= 11071;
		/// <summary>
		/// The text "IIS IUSRS" has no backslash and no Builtin prefix, although the keys before
		/// and after it have one.
		/// </summary>
		public const Int32 CoreWellknownAccountNameIisIusrs 						= 11072;
		public const Int32 CoreWellknownAccountNameBuiltinCryptographicOperators 	= 11073;
		public const Int32 CoreWellknownAccountNameBuiltinEventLogReaders 			= 11074;
		public const Int32 CoreWellknownAccountNameBuiltinCertificateServiceDcomAccess = 11075;
		public const Int32 CoreWellknownAccountNameBuiltinRdsRemoteAccessServers 	= 11076;
		public const Int32 CoreWellknownAccountNameBuiltinRdsEndpointServers 		= 11077;
		public const Int32 CoreWellknownAccountNameBuiltinRdsManagementServers 		= 11078;
		/// <summary>
		/// The text keeps the hyphen in "Hyper-V" and the Builtin prefix in every culture.
		/// </summary>
		public const Int32 CoreWellknownAccountNameBuiltinHyperVAdministrators 		= 11079;
		public const Int32 CoreWellknownAccountNameBuiltinAccessControlAssistanceOperators = 11080;
		public const Int32 CoreWellknownAccountNameBuiltinRemoteManagementUsers 	= 11081;
		/// <summary>
		/// From here on, the texts carry no Builtin prefix.
		/// </summary>
		public const Int32 CoreWellknownAccountNameStorageReplicaAdministrators 	= 11082;
		public const Int32 CoreWellknownAccountNameWriteRestrictedCode 				= 11083;
		public const Int32 CoreWellknownAccountNameNtlmAuthentication 				= 11084;
		public const Int32 CoreWellknownAccountNameSecureChannelAuthentication 		= 11085;
		public const Int32 CoreWellknownAccountNameDigestAuthentication 			= 11086;
		public const Int32 CoreWellknownAccountNameThisOrganizationCertificate 		= 11087;
		/// <summary>
		/// "NT Service" with no backslash. Keys 11090 to 11092 store full names that begin with "NT
		/// SERVICE" followed by one backslash.
		/// </summary>
		public const Int32 CoreWellknownAccountNameNtService 						= 11088;
		public const Int32 CoreWellknownAccountNameAllServices 						= 11089;
		/// <summary>
		/// The stored text is NT SERVICE\TrustedInstaller, with one backslash after the literal's
		/// escape is resolved.
		/// </summary>
		public const Int32 CoreWellknownAccountNameNtServiceTrustedInstaller 		= 11090;
		/// <summary>
		/// The stored text is NT SERVICE\SQLServer Agent, which has a space before "Agent".
		/// </summary>
		public const Int32 CoreWellknownAccountNameNtServiceSqlServerAgent 			= 11091;
		public const Int32 CoreWellknownAccountNameNtServiceMsSqlServer 			= 11092;
		/// <summary>
		/// This key and the other prefix keys (11094, 11096, 11098 to 11103, 11106 to 11108) store
		/// a label ending in "prefix", not an account name. A resolved account name compared with
		/// these texts would not match.
		/// </summary>
		public const Int32 CoreWellknownAccountNameNtServiceAccountPrefix 			= 11093;
		public const Int32 CoreWellknownAccountNameAppPoolIdPrefix 					= 11094;
		/// <summary>
		/// The stored text holds one backslash, between "NT Virtual Machine" and "Virtual
		/// Machines".
		/// </summary>
		public const Int32 CoreWellknownAccountNameNtVirtualMachineVirtualMachines 	= 11095;
		/// <summary>
		/// The text keeps its parentheses, "(Virtual Machine)", in every culture.
		/// </summary>
		public const Int32 CoreWellknownAccountNameVirtualServiceVirtualMachineIdPrefix = 11096;
		public const Int32 CoreWellknownAccountNameUserModeDrivers 					= 11097;
		public const Int32 CoreWellknownAccountNameUserModeDriverIdPrefix 			= 11098;
		public const Int32 CoreWellknownAccountNameCloudInfrastructureServicesIdPrefix = 11099;
		public const Int32 CoreWellknownAccountNameWmiHostIdPrefix 					= 11100;
		public const Int32 CoreWellknownAccountNameTaskIdPrefix 					= 11101;
		public const Int32 CoreWellknownAccountNameNfsIdPrefix 						= 11102;
		public const Int32 CoreWellknownAccountNameComIdPrefix 						= 11103;
		public const Int32 CoreWellknownAccountNameEnterpriseDomainControllers 		= 11104;
		/// <summary>
		/// The stored text "Windows Manager\Windows Manager Group" holds one backslash. The next
		/// key, 11106, uses "Window" without the s.
		/// </summary>
		public const Int32 CoreWellknownAccountNameWindowsManagerWindowsManagerGroup = 11105;
		public const Int32 CoreWellknownAccountNameWindowManagerIdPrefix 			= 11106;
		public const Int32 CoreWellknownAccountNameRdvGfxIdPrefix 					= 11107;
		public const Int32 CoreWellknownAccountNameDasHostIdPrefix 					= 11108;
		/// <summary>
		/// The stored text "Font Driver Host\UMFD-3" holds one backslash and a hyphenated suffix.
		/// </summary>
		public const Int32 CoreWellknownAccountNameFontDriverHostUmfd3 				= 11109;
		public const Int32 CoreWellknownAccountNameLocalAccount 					= 11110;
		/// <summary>
		/// The text is a short phrase, "Local Account and Member of Administrators Group", and is
		/// the same in every culture.
		/// </summary>
		public const Int32 CoreWellknownAccountNameLocalAccountAndMemberOfAdministratorsGroup = 11111;
		/// <summary>
		/// Numbering jumps from 11112 to 11114 with no constant for 11113, so code must not assume
		/// that the account band has no gaps.
		/// </summary>
		public const Int32 CoreWellknownAccountNameOtherOrganization 				= 11112;
		public const Int32 CoreWellknownAccountNameEntraIdUser 						= 11114;
		/// <summary>
		/// The text spells "APP" in capitals, the same in every culture.
		/// </summary>
		public const Int32 CoreWellknownAccountNameAllAppPackages 					= 11115;
		public const Int32 CoreWellknownAccountNameWellknownAdministratorOfWdac 	= 11116;
		/// <summary>
		/// The stored text is a whole sentence rather than a name, and it is the same in every
		/// culture. Code that shows names in narrow columns gets a long string for this key.
		/// </summary>
		public const Int32 CoreWellknownAccountNameNotResolvableAdSid 				= 11117;
		/// <summary>
		/// Start of eight mandatory-level keys, 11118 to 11125, numbered in the same order as their
		/// names run from Untrusted to Secure Process. Only that numeric order comes from this
		/// class.
		/// </summary>
		public const Int32 CoreWellknownAccountNameUntrustedMandatoryLevel 			= 11118;
		public const Int32 CoreWellknownAccountNameLowMandatoryLevel 				= 11119;
		public const Int32 CoreWellknownAccountNameMediumMandatoryLevel 			= 11120;
		public const Int32 CoreWellknownAccountNameMediumPlusMandatoryLevel 		= 11121;
		public const Int32 CoreWellknownAccountNameHighMandatoryLevel 				= 11122;
		/// <summary>
		/// Between High (11122) and Protected Process (11124) in the numeric sequence of mandatory
		/// levels.
		/// </summary>
		public const Int32 CoreWellknownAccountNameSystemMandatoryLevel 			= 11123;
		public const Int32 CoreWellknownAccountNameProtectedProcessMandatoryLevel 	= 11124;
		public const Int32 CoreWellknownAccountNameSecureProcessMandatoryLevel 		= 11125;
		public const Int32 CoreWellknownAccountNameAuthenticationAuthorityAssertedIndentity = 11126;
		/// <summary>
		/// From 11126 to 11131, the texts name identity or key properties and are the same in every
		/// culture.
		/// </summary>
		public const Int32 CoreWellknownAccountNameServiceAssertedIdentity 			= 11127;
		public const Int32 CoreWellknownAccountNameFreshPublicKeyIdentity 			= 11128;
		public const Int32 CoreWellknownAccountNameKeyTrustIdentity 				= 11129;
		/// <summary>
		/// The text keeps the abbreviation "MFA" in capitals in all three cultures.
		/// </summary>
		public const Int32 CoreWellknownAccountNameKeyPropertyMfa 					= 11130;
		public const Int32 CoreWellknownAccountNameKeyPropertyAttestation 			= 11131;
		/// <summary>
		/// Last account-name key. The display-name key below sits at 11200, which leaves 11133 to
		/// 11199 without constants.
		/// </summary>
		public const Int32 CoreWellknownAccountNameAdministrator 					= 11132;

		/// <summary>
		/// Its text is the pattern {0}\{1}: two placeholders with one backslash between them.
		/// String.Format with ("BUILTIN", "Users") yields BUILTIN\Users. The pattern is the same in
		/// every culture, so the order of the two parts does not change by language.
		/// </summary>
		public const Int32 CoreWellknownAccountDisplayName							= 11200;

		/// <summary>
		/// Maps each message key to an inner dictionary from culture name to text. It is set once
		/// in the constructor and read only in Load. The inner dictionaries use the default
		/// ordinal, case-sensitive string comparer, so a lookup with "en-us" would miss the "en-US"
		/// entry.
		/// </summary>
		private readonly Dictionary<Int32, Dictionary<String, String>> moduleLanguageStrings;

		#region injected services

		/// <summary>
		/// This field is filled from outside the class and is marked by the attribute for the Load
		/// run level. Nothing in the class assigns it, so Load depends on the injection having
		/// happened first; if it has not, the call in Load throws NullReferenceException.
		/// </summary>
		[InjectedService(RunLevel.Load)] private ILanguageStrings languageStrings;

		#endregion

		/// <summary>
		/// Runs the base Load step and then registers this module's table, so the texts reach
		/// ILanguageStrings only once Load has run. This class registers them nowhere else.
		/// </summary>
		protected override void Load()
		{
			// Runs before registration so that the base class's Load work is finished before the
			// table is handed on. If base.Load throws, the registration below does not run.
			base.Load();

			// Passes the whole table in one call, as a reference to the dictionary the constructor
			// built. This class does not read or change the table after this call.
			this.languageStrings.RegisterLanguageStrings(this.moduleLanguageStrings);
		}
		
		/// <summary>
		/// Builds the full table eagerly, so the instance holds every text before Load is called.
		/// It takes no arguments and does no work besides building the table.
		/// </summary>
		public CoreLanguageStringResourceService()
		{
			// The collection initializer adds entries one by one with Dictionary.Add, so two
			// constants with the same value make the constructor throw ArgumentException at run
			// time, not at compile time. For example, a new constant with the value 10104 would
			// collide with CoreLicenseNotValid. Every entry lists the same three culture names,
			// en-US, en-GB and de-DE, and the order of entries has no effect on lookups.
			this.moduleLanguageStrings = new Dictionary<Int32, Dictionary<String, String>>
			{
				{
					CoreLicenseNotValidUnspecific,
					new Dictionary<String, String>
					{
						{ "en-US", "This license is not valid" },
						{ "en-GB", "This license is not valid" },
						{ "de-DE", "Diese Lizenz ist ungültig" }
					}
				},
				{
					CoreLicenseAddingFailed,
					new Dictionary<String, String>
					{
						{ "en-US", "Failed to add license: {0}" },
						{ "en-GB", "Failed to add license: {0}" },
						{ "de-DE", "Das Hinzufügen der Lizenz ist fehlgeschlagen: {0}" }
					}
				},
				{
					CoreLicenseMaintenanceExpired,
					new Dictionary<String, String>
					{
						{ "en-US", "The product maintenance expired" },
						{ "en-GB", "The product maintenance expired" },
						{ "de-DE", "Die Wartung für dieses Produkt ist abgelaufen" }
					}
				},
				{
					CoreLicenseScopeMismatch,
					new Dictionary<String, String>
					{
						{ "en-US", "This license was not issued for the current environment" },
						{ "en-GB", "This license was not issued for the current environment" },
						{ "de-DE", "Diese Lizenz wurde nicht für die aktuelle Umgebung ausgestellt" }
					}
				},
				{
					CoreLicenseNotValid,
					new Dictionary<String, String>
					{
						{ "en-US", "This license is not valid" },
						{ "en-GB", "This license is not valid" },
						{ "de-DE", "Diese Lizenz ist ungültig" }
					}
				},
				{
					CoreStorageInfoServiceStartup,
					new Dictionary<String, String>
					{
						{ "en-US", "Startup storage service." },
						{ "en-GB", "Startup storage service." },
						{ "de-DE", "Speicher-Dienst startet." }
					}
				},
				{
					CoreStorageInfoLoadingConfiguration,
					new Dictionary<String, String>
					{
						{ "en-US", "Loading database configuration." },
						{ "en-GB", "Loading database configuration." },
						{ "de-DE", "Datenbank-Konfiguration laden." }
					}
				},
				{
					CoreStorageErrorNoDatabaseConfiguration,
					new Dictionary<String, String>
					{
						{ "en-US", "No database configuration available!" },
						{ "en-GB", "No database configuration available!" },
						{ "de-DE", "Es existiert keine Datenbank-Konfiguration." }
					}
				},
				{
					CoreStorageInfoValidatingConfiguration,
					new Dictionary<String, String>
					{
						{ "en-US", "Validating database configuration." },
						{ "en-GB", "Validating database configuration." },
						{ "de-DE", "Datenbank-Konfiguration verifizieren." }
					}
				},
				{
					CoreStorageErrorValidatingConfiguration,
					new Dictionary<String, String>
					{
						{ "en-US", "Error while validating or applying database configuration: {0}" },
						{ "en-GB", "Error while validating or applying database configuration: {0}" },
						{ "de-DE", "Fehler während der Verifizierung oder Anwendung der Datenbank-Konfiguration: {0}" }
					}
				},
				{
					CoreStorageInfoServiceActivated,
					new Dictionary<String, String>
					{
						{ "en-US", "Storage service activated." },
						{ "en-GB", "Storage service activated." },
						{ "de-DE", "Speicher-Dienst ist aktiviert." }
					}
				},
				{
					CoreStorageInfoServiceStopped,
					new Dictionary<String, String>
					{
						{ "en-US", "Storage service stopped." },
						{ "en-GB", "Storage service stopped." },
						{ "de-DE", "Speicher-Dienst ist beendet." }
					}
				},
				{
					CoreStorageInfoTestingConfiguration,
					new Dictionary<String, String>
					{
						{ "en-US", "Testing database configuration." },
						{ "en-GB", "Testing database configuration." },
						{ "de-DE", "Datenbank-Konfiguration testen." }
					}
				},
				{
					CoreStorageInfoConfigurationValid,
					new Dictionary<String, String>
					{
						{ "en-US", "Database configuration is valid." },
						{ "en-GB", "Database configuration is valid." },
						{ "de-DE", "Die Datenbank-Konfiguration ist gültig." }
					}
				},
				{
					CoreStorageErrorConnectionFailed,
					new Dictionary<String, String>
					{
						{ "en-US", "Error while connecting the database: {0}" },
						{ "en-GB", "Error while connecting the database: {0}" },
						{ "de-DE", "Fehler während des Verbindungaufbaus zur Datenbank: {0}" }
					}
				},
				{
					CoreStorageWarningConnectionFailed,
					new Dictionary<String, String>
					{
						{ "en-US", "Error while connecting the database: {0}. Retry to connect to default database." },
						{ "en-GB", "Error while connecting the database: {0}. Retry to connect to default database." },
						{ "de-DE", "Fehler während des Verbindungaufbaus zur Datenbank: {0}. Ein Verbindungsaufbau zur Standard-Datenbank wird durchgeführt." }
					}
				},
				{
					CoreStorageInfoEngineConfigurationValid,
					new Dictionary<String, String>
					{
						{ "en-US", "The configuration for the database engine is valid." },
						{ "en-GB", "The configuration for the database engine is valid." },
						{ "de-DE", "Die Datenbank-Konfiguration für den Server ist gültig." }
					}
				},
				{
					CoreStorageErrorConfigurationInvalid,
					new Dictionary<String, String>
					{
						{ "en-US", "The database configuration is invalid!" },
						{ "en-GB", "The database configuration is invalid!" },
						{ "de-DE", "Die Datenbank-Konfiguration ist invalid." }
					}
				},
				{
					CoreStorageInfoCreatingNewDatabase,
					new Dictionary<String, String>
					{
						{ "en-US", "Creating new database." },
						{ "en-GB", "Creating new database." },
						{ "de-DE", "Eine neue Datenbank wird erzeugt." }
					}
				},
				{
					CoreStorageWarningReconnectFailed,
					new Dictionary<String, String>
					{
						{ "en-US", "Error while reconnecting the new database. Restarting storage service." },
						{ "en-GB", "Error while reconnecting the new database. Restarting storage service." },
						{ "de-DE", "Fehler während des Verbindungaufbaus zur neuen Datenbank. Der Speicher-Dienst wird neu gestartet." }
					}
				},
				{
					CoreStorageErrorCreateOrReconnectFailed,
					new Dictionary<String, String>
					{
						{ "en-US", "Error while creating or reconnecting new database: {0}" },
						{ "en-GB", "Error while creating or reconnecting new database: {0}" },
						{ "de-DE", "Fehler während Erstellung oder Verbindung der neuen Datenbank: {0}" }
					}
				},
				{
					CoreStorageErrorFatalHardwareOrSoftwareFailure,
					new Dictionary<String, String>
					{
						{ "en-US", "Fatal hardware or software failure during command execution." },
						{ "en-GB", "Fatal hardware or software failure during command execution." },
						{ "de-DE", "Schwerwiegender Hardware- oder Software-Fehler während der SQL-Kommandoausführung." }
					}
				},
				{
					CoreStorageWarningLowStorageDiskSpace,
					new Dictionary<String, String>
					{
						{ "en-US", "Low free diskspace ({0}%)" },
						{ "en-GB", "Low free diskspace ({0}%)" },
						{ "de-DE", "Geringer freier Platz auf dem Speichermedium ({0}%)" }
					}
				},
				{
					CoreStorageErrorFailedToLogonDatabaseUser,
					new Dictionary<String, String>
					{
						{ "en-US", "Failed to logon configured database user {0}: {1}" },
						{ "en-GB", "Failed to logon configured database user {0}: {1}" },
						{ "de-DE", "Anmeldung des konfigurierten Datenbank-Kontos {0} ist fehlgeschlagen: {1}" }
					}
				},
				{
					CoreStorageWarningSetupDatabaseSchemas,
					new Dictionary<String, String>
					{
						{ "en-US", "Please wait until the database is prepared for CARO ...  (step {0} of {1} is being processed)" },
						{ "en-GB", "Please wait until the database is prepared for CARO ...  (step {0} of {1} is being processed)" },
						{ "de-DE", "Bitte warten Sie, bis die Datenbank für CARO vorbereitet ist ...  (Schritt {0} von {1} wird bearbeitet)" }
					}
				},
				{
					CoreStorageWarningSetupDatabaseSchemasDetails,
					new Dictionary<String, String>
					{
						{ "en-US", "Please wait until the database is prepared for CARO ...  (step {0} of {1} is being processed: {2})" },
						{ "en-GB", "Please wait until the database is prepared for CARO ...  (step {0} of {1} is being processed: {2})" },
						{ "de-DE", "Bitte warten Sie, bis die Datenbank für CARO vorbereitet ist ...  (Schritt {0} von {1} wird bearbeitet: {2})" }
					}
				},
				{
					CoreHealthInfoServiceStartup,
					new Dictionary<String, String>
					{
						{ "en-US", "Service starting." },
						{ "en-GB", "Service starting." },
						{ "de-DE", "Dienst startet." }
					}
				},
				{
					CoreHealthInfoServiceActivated,
					new Dictionary<String, String>
					{
						{ "en-US", "Service activated." },
						{ "en-GB", "Service activated." },
						{ "de-DE", "Dienst aktiviert." }
					}
				},
				{
					CoreHealthInfoServiceStopped,
					new Dictionary<String, String>
					{
						{ "en-US", "Service stopped." },
						{ "en-GB", "Service stopped." },
						{ "de-DE", "Dienst beendet." }
					}
				},
				{
					CoreWellknownAccountNameEveryone,
					new Dictionary<String, String>
					{
						{ "en-US", "Everyone" },
						{ "en-GB", "Everyone" },
						{ "de-DE", "Jeder" }
					}
				},
				{
					CoreWellknownAccountNameAuthenticatedUsers,
					new Dictionary<String, String>
					{
						{ "en-US", "Authenticated Users" },
						{ "en-GB", "Authenticated Users" },
						{ "de-DE", "Authentifizierte Benutzer" }
					}
				},
				{
					CoreWellknownAccountNameNullAuthority,
					new Dictionary<String, String>
					{
						{ "en-US", "" },
						{ "en-GB", "Null Authority" },
						{ "de-DE", "Null Authority" }
					}
				},
				{
					CoreWellknownAccountNameNobody,
					new Dictionary<String, String>
					{
						{ "en-US", "Nobody" },
						{ "en-GB", "Nobody" },
						{ "de-DE", "Niemand" }
					}
				},
				{
					CoreWellknownAccountNameWorldAuthority,
					new Dictionary<String, String>
					{
						{ "en-US", "World Authority" },
						{ "en-GB", "World Authority" },
						{ "de-DE", "World" }
					}
				},
				{
					CoreWellknownAccountNameLocalAuthority,
					new Dictionary<String, String>
					{
						{ "en-US", "Local Authority" },
						{ "en-GB", "Local Authority" },
						{ "de-DE", "Lokale Autorität" }
					}
				},
				{
					CoreWellknownAccountNameLocal,
					new Dictionary<String, String>
					{
						{ "en-US", "Local" },
						{ "en-GB", "Local" },
						{ "de-DE", "Lokal" }
					}
				},
				{
					CoreWellknownAccountNameConsole,
					new Dictionary<String, String>
					{
						{ "en-US", "Console" },
						{ "en-GB", "Console" },
						{ "de-DE", "Konsole" }
					}
				},
				{
					CoreWellknownAccountNameCreatorOwner,
					new Dictionary<String, String>
					{
						{ "en-US", "Creator Owner" },
						{ "en-GB", "Creator Owner" },
						{ "de-DE", "Ersteller Besitzer" }
					}
				},
				{
					CoreWellknownAccountNameCreatorGroup,
					new Dictionary<String, String>
					{
						{ "en-US", "Creator Group" },
						{ "en-GB", "Creator Group" },
						{ "de-DE", "Ersteller Gruppe" }
					}
				},
				{
					CoreWellknownAccountNameLocalSystem,
					new Dictionary<String, String>
					{
						{ "en-US", "Local System" },
						{ "en-GB", "Local System" },
						{ "de-DE", "Lokales System" }
					}
				},
				{
					CoreWellknownAccountNameCreatorAuthority,
					new Dictionary<String, String>
					{
						{ "en-US", "Creator Authority" },
						{ "en-GB", "Creator Authority" },
						{ "de-DE", "Ersteller Autorität" }
					}
				},
				{
					CoreWellknownAccountNameCreatorOwnerServer,
					new Dictionary<String, String>
					{
						{ "en-US", "Creator Owner Server" },
						{ "en-GB", "Creator Owner Server" },
						{ "de-DE", "Ersteller Besitzer Server" }
					}
				},
				{
					CoreWellknownAccountNameCreatorGroupServer,
					new Dictionary<String, String>
					{
						{ "en-US", "Creator Group Server" },
						{ "en-GB", "Creator Group Server" },
						{ "de-DE", "Ersteller Gruppen Server" }
					}
				},
				{
					CoreWellknownAccountNameOwnerRights,
					new Dictionary<String, String>
					{
						{ "en-US", "Owner Rights" },
						{ "en-GB", "Owner Rights" },
						{ "de-DE", "Besitzer Berechtigung" }
					}
				},
				{
					CoreWellknownAccountNameNonUniqueAuthority,
					new Dictionary<String, String>
					{
						{ "en-US", "Non-unique Authority" },
						{ "en-GB", "Non-unique Authority" },
						{ "de-DE", "Uneindeutige Identität" }
					}
				},
				{
					CoreWellknownAccountNameNTAuthority,
					new Dictionary<String, String>
					{
						{ "en-US", "NT Authority" },
						{ "en-GB", "NT Authority" },
						{ "de-DE", "NT Autorität" }
					}
				},
				{
					CoreWellknownAccountNameDialup,
					new Dictionary<String, String>
					{
						{ "en-US", "Dialup" },
						{ "en-GB", "Dialup" },
						{ "de-DE", "DFÜ" }
					}
				},
				{
					CoreWellknownAccountNameNetwork,
					new Dictionary<String, String>
					{
						{ "en-US", "Network" },
						{ "en-GB", "Network" },
						{ "de-DE", "Netzwerk" }
					}
				},
				{
					CoreWellknownAccountNameBatch,
					new Dictionary<String, String>
					{
						{ "en-US", "Batch" },
						{ "en-GB", "Batch" },
						{ "de-DE", "Stapelverarbeitung" }
					}
				},
				{
					CoreWellknownAccountNameInteractive,
					new Dictionary<String, String>
					{
						{ "en-US", "Interactive" },
						{ "en-GB", "Interactive" },
						{ "de-DE", "Interaktiv" }
					}
				},
				{
					CoreWellknownAccountNameLogonSession,
					new Dictionary<String, String>
					{
						{ "en-US", "Logon Session" },
						{ "en-GB", "Logon Session" },
						{ "de-DE", "Lokale Anmeldung" }
					}
				},
				{
					CoreWellknownAccountNameService,
					new Dictionary<String, String>
					{
						{ "en-US", "Service" },
						{ "en-GB", "Service" },
						{ "de-DE", "Dienst" }
					}
				},
				{
					CoreWellknownAccountNameAnonymous,
					new Dictionary<String, String>
					{
						{ "en-US", "Anonymous" },
						{ "en-GB", "Anonymous" },
						{ "de-DE", "Anonym" }
					}
				},
				{
					CoreWellknownAccountNameProxy,
					new Dictionary<String, String>
					{
						{ "en-US", "Proxy" },
						{ "en-GB", "Proxy" },
						{ "de-DE", "Proxy" }
					}
				},
				{
					CoreWellknownAccountNameAllDomainControllers,
					new Dictionary<String, String>
					{
						{ "en-US", "Domain Controllers" },
						{ "en-GB", "Domain Controllers" },
						{ "de-DE", "Domänencontroller" }
					}
				},
				{
					CoreWellknownAccountNamePrincipalSelf,
					new Dictionary<String, String>
					{
						{ "en-US", "Principal Self" },
						{ "en-GB", "Principal Self" },
						{ "de-DE", "Selbst" }
					}
				},
				{
					CoreWellknownAccountNameRestrictedCode,
					new Dictionary<String, String>
					{
						{ "en-US", "Restricted Code" },
						{ "en-GB", "Restricted Code" },
						{ "de-DE", "Eingeschränkter Code" }
					}
				},
				{
					CoreWellknownAccountNameTerminalServerUsers,
					new Dictionary<String, String>
					{
						{ "en-US", "Terminal Server Users" },
						{ "en-GB", "Terminal Server Users" },
						{ "de-DE", "Terminal-Server Benutzer" }
					}
				},
				{
					CoreWellknownAccountNameRemoteInteractiveLogon,
					new Dictionary<String, String>
					{
						{ "en-US", "Remote Interactive Logon" },
						{ "en-GB", "Remote Interactive Logon" },
						{ "de-DE", "Interaktive Anmeldung" }
					}
				},
				{
					CoreWellknownAccountNameThisOrganization,
					new Dictionary<String, String>
					{
						{ "en-US", "This Organization" },
						{ "en-GB", "This Organization" },
						{ "de-DE", "Diese Organisation" }
					}
				},
				{
					CoreWellknownAccountNameThisOrganizationIIS,
					new Dictionary<String, String>
					{
						{ "en-US", "This Organization IIS" },
						{ "en-GB", "This Organization IIS" },
						{ "de-DE", "Diese Organisation IIS" }
					}
				},
				{
					CoreWellknownAccountNameNetworkService,
					new Dictionary<String, String>
					{
						{ "en-US", "Network Service" },
						{ "en-GB", "Network Service" },
						{ "de-DE", "Netzwerkdienst" }
					}
				},
				{
					CoreWellknownAccountNameCompoundedAuthentication,
					new Dictionary<String, String>
					{
						{ "en-US", "Compounded Authentication" },
						{ "en-GB", "Compounded Authentication" },
						{ "de-DE", "Compounded Authentication" }
					}
				},
				{
					CoreWellknownAccountNameClaimsValid,
					new Dictionary<String, String>
					{
						{ "en-US", "Claims Valid" },
						{ "en-GB", "Claims Valid" },
						{ "de-DE", "Claims Valid" }
					}
				},
				{
					CoreWellknownAccountNameEnterpriseReadOnlyDomainControllers,
					new Dictionary<String, String>
					{
						{ "en-US", "Enterprise Read-only Domain Controllers" },
						{ "en-GB", "Enterprise Read-only Domain Controllers" },
						{ "de-DE", "Enterprise Read-only Domain Controllers" }
					}
				},
				{
					CoreWellknownAccountNameKRBTGT,
					new Dictionary<String, String>
					{
						{ "en-US", "KRBTGT" },
						{ "en-GB", "KRBTGT" },
						{ "de-DE", "KRBTGT" }
					}
				},
				{
					CoreWellknownAccountNameDomainAdministrators,
					new Dictionary<String, String>
					{
						{ "en-US", "Domain Administrators" },
						{ "en-GB", "Domain Administrators" },
						{ "de-DE", "Domänen-Adminstratoren" }
					}
				},
				{
					CoreWellknownAccountNameDomainUsers,
					new Dictionary<String, String>
					{
						{ "en-US", "Domain Users" },
						{ "en-GB", "Domain Users" },
						{ "de-DE", "Domänen-Benutzer" }
					}
				},
				{
					CoreWellknownAccountNameDomainGuests,
					new Dictionary<String, String>
					{
						{ "en-US", "Domain Guests" },
						{ "en-GB", "Domain Guests" },
						{ "de-DE", "Domänen-Gäste" }
					}
				},
				{
					CoreWellknownAccountNameDomainComputers,
					new Dictionary<String, String>
					{
						{ "en-US", "Domain Computers" },
						{ "en-GB", "Domain Computers" },
						{ "de-DE", "Domänen-Computer" }
					}
				},
				{
					CoreWellknownAccountNameDomainControllers,
					new Dictionary<String, String>
					{
						{ "en-US", "Domain Controllers" },
						{ "en-GB", "Domain Controllers" },
						{ "de-DE", "Domänen-Controller" }
					}
				},
				{
					CoreWellknownAccountNameCertificatePublishers,
					new Dictionary<String, String>
					{
						{ "en-US", "Certificate Publishers" },
						{ "en-GB", "Certificate Publishers" },
						{ "de-DE", "Zertifikats-Herausgeber" }
					}
				},
				{
					CoreWellknownAccountNameSchemaAdmintrators,
					new Dictionary<String, String>
					{
						{ "en-US", "Schema Admintrators" },
						{ "en-GB", "Schema Admintrators" },
						{ "de-DE", "Schema-Administratoren" }
					}
				},
				{
					CoreWellknownAccountNameEnterpriseAdministrators,
					new Dictionary<String, String>
					{
						{ "en-US", "Enterprise Administrators" },
						{ "en-GB", "Enterprise Administrators" },
						{ "de-DE", "Enterprise-Administratoren" }
					}
				},
				{
					CoreWellknownAccountNameGroupPolicyCreatorOwners,
					new Dictionary<String, String>
					{
						{ "en-US", "Group Policy Creator Owners" },
						{ "en-GB", "Group Policy Creator Owners" },
						{ "de-DE", "Gruppenrichtinien-Ersteller-Besitzer" }
					}
				},
				{
					CoreWellknownAccountNameReadOnlyDomainControllers,
					new Dictionary<String, String>
					{
						{ "en-US", "Read-only Domain Controllers" },
						{ "en-GB", "Read-only Domain Controllers" },
						{ "de-DE", "Read-only Domain Controllers" }
					}
				},
				{
					CoreWellknownAccountNameCloneableDomainControllers,
					new Dictionary<String, String>
					{
						{ "en-US", "Cloneable Domain Controllers" },
						{ "en-GB", "Cloneable Domain Controllers" },
						{ "de-DE", "Cloneable Domain Controllers" }
					}
				},
				{
					CoreWellknownAccountNameProtectedUsers,
					new Dictionary<String, String>
					{
						{ "en-US", "Protected Users" },
						{ "en-GB", "Protected Users" },
						{ "de-DE", "Geschützte Benutzer" }
					}
				},
				{
					CoreWellknownAccountNameKeyAdministrators,
					new Dictionary<String, String>
					{
						{ "en-US", "Key Administrators" },
						{ "en-GB", "Key Administrators" },
						{ "de-DE", "Key Administrators" }
					}
				},
				{
					CoreWellknownAccountNameEnterpriseKeyAdministrators,
					new Dictionary<String, String>
					{
						{ "en-US", "Enterprise Key Administrators" },
						{ "en-GB", "Enterprise Key Administrators" },
						{ "de-DE", "Enterprise Key Administrators" }
					}
				},
				{
					CoreWellknownAccountNameRasAndIasServers,
					new Dictionary<String, String>
					{
						{ "en-US", "RAS and IAS Servers" },
						{ "en-GB", "RAS and IAS Servers" },
						{ "de-DE", "RAS and IAS Servers" }
					}
				},
				{
					CoreWellknownAccountNameAllowedRodcPasswordReplicationGroup,
					new Dictionary<String, String>
					{
						{ "en-US", "Allowed RODC Password Replication Group" },
						{ "en-GB", "Allowed RODC Password Replication Group" },
						{ "de-DE", "Allowed RODC Password Replication Group" }
					}
				},
				{
					CoreWellknownAccountNameDeniedRodcPasswordReplicationGroup,
					new Dictionary<String, String>
					{
						{ "en-US", "Denied RODC Password Replication Group" },
						{ "en-GB", "Denied RODC Password Replication Group" },
						{ "de-DE", "Denied RODC Password Replication Group" }
					}
				},
				{
					CoreWellknownAccountNameAdministrators,
					new Dictionary<String, String>
					{
						{ "en-US", "Administrators" },
						{ "en-GB", "Administrators" },
						{ "de-DE", "Administratoren" }
					}
				},
				{
					CoreWellknownAccountNameUsers,
					new Dictionary<String, String>
					{
						{ "en-US", "Users" },
						{ "en-GB", "Users" },
						{ "de-DE", "Benutzer" }
					}
				},
				{
					CoreWellknownAccountNameGuests,
					new Dictionary<String, String>
					{
						{ "en-US", "Guests" },
						{ "en-GB", "Guests" },
						{ "de-DE", "Gäste" }
					}
				},
				{
					CoreWellknownAccountNamePowerUsers,
					new Dictionary<String, String>
					{
						{ "en-US", "Power Users" },
						{ "en-GB", "Power Users" },
						{ "de-DE", "Hauptbenutzer" }
					}
				},
				{
					CoreWellknownAccountNameAccountOperators,
					new Dictionary<String, String>
					{
						{ "en-US", "Account Operators" },
						{ "en-GB", "Account Operators" },
						{ "de-DE", "Konto-Operatoren" }
					}
				},
				{
					CoreWellknownAccountNameServerOperators,
					new Dictionary<String, String>
					{
						{ "en-US", "Server Operators" },
						{ "en-GB", "Server Operators" },
						{ "de-DE", "Server-Operatoren" }
					}
				},
				{
					CoreWellknownAccountNamePrintOperators,
					new Dictionary<String, String>
					{
						{ "en-US", "Print Operators" },
						{ "en-GB", "Print Operators" },
						{ "de-DE", "Drucker-Operatoren" }
					}
				},
				{
					CoreWellknownAccountNameBackupOperators,
					new Dictionary<String, String>
					{
						{ "en-US", "Backup Operators" },
						{ "en-GB", "Backup Operators" },
						{ "de-DE", "Backup-Operatoren" }
					}
				},
				{
					CoreWellknownAccountNameReplicators,
					new Dictionary<String, String>
					{
						{ "en-US", "Replicators" },
						{ "en-GB", "Replicators" },
						{ "de-DE", "Replikatoren" }
					}
				},
				{
					CoreWellknownAccountNameBuiltinPreWindows2000CompatibleAccess,
					new Dictionary<String, String>
					{
						{ "en-US", "Builtin\\Pre-Windows 2000 Compatible Access" },
						{ "en-GB", "Builtin\\Pre-Windows 2000 Compatible Access" },
						{ "de-DE", "VORDEFINIERT\\Pre-Windows 2000 Compatible Access" }
					}
				},
				{
					CoreWellknownAccountNameBuiltinRemoteDesktopUsers,
					new Dictionary<String, String>
					{
						{ "en-US", "Builtin\\Remote Desktop Users" },
						{ "en-GB", "Builtin\\Remote Desktop Users" },
						{ "de-DE", "VORDEFINIERT\\Remote Desktop Benutzer" }
					}
				},
				{
					CoreWellknownAccountNameBuiltinNetworkConfigurationOperators,
					new Dictionary<String, String>
					{
						{ "en-US", "Builtin\\Network Configuration Operators" },
						{ "en-GB", "Builtin\\Network Configuration Operators" },
						{ "de-DE", "VORDEFINIERT\\Netzwerk Konfiguration Operatoren" }
					}
				},
				{
					CoreWellknownAccountNameBuiltinIncomingForestTrustBuilders,
					new Dictionary<String, String>
					{
						{ "en-US", "Builtin\\Incoming Forest Trust Builders" },
						{ "en-GB", "Builtin\\Incoming Forest Trust Builders" },
						{ "de-DE", "VORDEFINIERT\\Incoming Forest Trust Builders" }
					}
				},
				{
					CoreWellknownAccountNameBuiltinPerformanceMonitorUsers,
					new Dictionary<String, String>
					{
						{ "en-US", "Builtin\\Performance Monitor Users" },
						{ "en-GB", "Builtin\\Performance Monitor Users" },
						{ "de-DE", "VORDEFINIERT\\Leistungsmonitor-Benutzer" }
					}
				},
				{
					CoreWellknownAccountNameBuiltinPerformanceLogUsers,
					new Dictionary<String, String>
					{
						{ "en-US", "Builtin\\Performance Log Users" },
						{ "en-GB", "Builtin\\Performance Log Users" },
						{ "de-DE", "VORDEFINIERT\\Leistungsprotokoll-Bernutzer" }
					}
				},
				{
					CoreWellknownAccountNameBuiltinWindowsAuthorizationAccessGroup,
					new Dictionary<String, String>
					{
						{ "en-US", "Builtin\\Windows Authorization Access Group" },
						{ "en-GB", "Builtin\\Windows Authorization Access Group" },
						{ "de-DE", "VORDEFINIERT\\Windows Authorization Access Group" }
					}
				},
				{
					CoreWellknownAccountNameBuiltinTerminalServerLicenseServers,
					new Dictionary<String, String>
					{
						{ "en-US", "Builtin\\Terminal Server License Servers" },
						{ "en-GB", "Builtin\\Terminal Server License Servers" },
						{ "de-DE", "VORDEFINIERT\\Terminal Server Lizenz Server" }
					}
				},
				{
					CoreWellknownAccountNameBuiltinDistributedCOMUsers,
					new Dictionary<String, String>
					{
						{ "en-US", "Builtin\\Distributed COM Users" },
						{ "en-GB", "Builtin\\Distributed COM Users" },
						{ "de-DE", "Builtin\\Distributed COM Users" }
					}
				},
				{
					CoreWellknownAccountNameIisIusrs,
					new Dictionary<String, String>
					{
						{ "en-US", "IIS IUSRS" },
						{ "en-GB", "IIS IUSRS" },
						{ "de-DE", "IIS IUSRS" }
					}
				},
				{
					CoreWellknownAccountNameBuiltinCryptographicOperators,
					new Dictionary<String, String>
					{
						{ "en-US", "Builtin\\Cryptographic Operators" },
						{ "en-GB", "Builtin\\Cryptographic Operators" },
						{ "de-DE", "Builtin\\Cryptographic Operators" }
					}
				},
				{
					CoreWellknownAccountNameBuiltinEventLogReaders,
					new Dictionary<String, String>
					{
						{ "en-US", "Builtin\\Event Log Readers" },
						{ "en-GB", "Builtin\\Event Log Readers" },
						{ "de-DE", "Builtin\\Event Log Readers" }
					}
				},
				{
					CoreWellknownAccountNameBuiltinCertificateServiceDcomAccess,
					new Dictionary<String, String>
					{
						{ "en-US", "Builtin\\Certificate Service DCOM Access" },
						{ "en-GB", "Builtin\\Certificate Service DCOM Access" },
						{ "de-DE", "Builtin\\Certificate Service DCOM Access" }
					}
				},
				{
					CoreWellknownAccountNameBuiltinRdsRemoteAccessServers,
					new Dictionary<String, String>
					{
						{ "en-US", "Builtin\\RDS Remote Access Servers" },
						{ "en-GB", "Builtin\\RDS Remote Access Servers" },
						{ "de-DE", "Builtin\\RDS Remote Access Servers" }
					}
				},
				{
					CoreWellknownAccountNameBuiltinRdsEndpointServers,
					new Dictionary<String, String>
					{
						{ "en-US", "Builtin\\RDS Endpoint Servers" },
						{ "en-GB", "Builtin\\RDS Endpoint Servers" },
						{ "de-DE", "Builtin\\RDS Endpoint Servers" }
					}
				},
				{
					CoreWellknownAccountNameBuiltinRdsManagementServers,
					new Dictionary<String, String>
					{
						{ "en-US", "Builtin\\RDS Management Servers" },
						{ "en-GB", "Builtin\\RDS Management Servers" },
						{ "de-DE", "Builtin\\RDS Management Servers" }
					}
				},
				{
					CoreWellknownAccountNameBuiltinHyperVAdministrators,
					new Dictionary<String, String>
					{
						{ "en-US", "Builtin\\Hyper-V Administrators" },
						{ "en-GB", "Builtin\\Hyper-V Administrators" },
						{ "de-DE", "Builtin\\Hyper-V Administrators" }
					}
				},
				{
					CoreWellknownAccountNameBuiltinAccessControlAssistanceOperators,
					new Dictionary<String, String>
					{
						{ "en-US", "Builtin\\Access Control Assistance Operators" },
						{ "en-GB", "Builtin\\Access Control Assistance Operators" },
						{ "de-DE", "Builtin\\Access Control Assistance Operators" }
					}
				},
				{
					CoreWellknownAccountNameBuiltinRemoteManagementUsers,
					new Dictionary<String, String>
					{
						{ "en-US", "Builtin\\Remote Management Users" },
						{ "en-GB", "Builtin\\Remote Management Users" },
						{ "de-DE", "Builtin\\Remote Management Users" }
					}
				},
				{
					CoreWellknownAccountNameStorageReplicaAdministrators,
					new Dictionary<String, String>
					{
						{ "en-US", "Storage Replica Administrators" },
						{ "en-GB", "Storage Replica Administrators" },
						{ "de-DE", "Storage Replica Administrators" }
					}
				},
				{
					CoreWellknownAccountNameWriteRestrictedCode,
					new Dictionary<String, String>
					{
						{ "en-US", "Write Restricted Code" },
						{ "en-GB", "Write Restricted Code" },
						{ "de-DE", "Write Restricted Code" }
					}
				},
				{
					CoreWellknownAccountNameNtlmAuthentication,
					new Dictionary<String, String>
					{
						{ "en-US", "NTLM Authentication" },
						{ "en-GB", "NTLM Authentication" },
						{ "de-DE", "NTLM Authentication" }
					}
				},
				{
					CoreWellknownAccountNameSecureChannelAuthentication,
					new Dictionary<String, String>
					{
						{ "en-US", "Secure Channel Authentication" },
						{ "en-GB", "Secure Channel Authentication" },
						{ "de-DE", "Secure Channel Authentication" }
					}
				},
				{
					CoreWellknownAccountNameDigestAuthentication,
					new Dictionary<String, String>
					{
						{ "en-US", "Digest Authentication" },
						{ "en-GB", "Digest Authentication" },
						{ "de-DE", "Digest Authentication" }
					}
				},
				{
					CoreWellknownAccountNameThisOrganizationCertificate,
					new Dictionary<String, String>
					{
						{ "en-US", "This Organization Certificate" },
						{ "en-GB", "This Organization Certificate" },
						{ "de-DE", "This Organization Certificate" }
					}
				},
				{
					CoreWellknownAccountNameNtService,
					new Dictionary<String, String>
					{
						{ "en-US", "NT Service" },
						{ "en-GB", "NT Service" },
						{ "de-DE", "NT Service" }
					}
				},
				{
					CoreWellknownAccountNameAllServices,
					new Dictionary<String, String>
					{
						{ "en-US", "All Services" },
						{ "en-GB", "All Services" },
						{ "de-DE", "All Services" }
					}
				},
				{
					CoreWellknownAccountNameNtServiceTrustedInstaller,
					new Dictionary<String, String>
					{
						{ "en-US", "NT SERVICE\\TrustedInstaller" },
						{ "en-GB", "NT SERVICE\\TrustedInstaller" },
						{ "de-DE", "NT SERVICE\\TrustedInstaller" }
					}
				},
				{
					CoreWellknownAccountNameNtServiceSqlServerAgent,
					new Dictionary<String, String>
					{
						{ "en-US", "NT SERVICE\\SQLServer Agent" },
						{ "en-GB", "NT SERVICE\\SQLServer Agent" },
						{ "de-DE", "NT SERVICE\\SQLServer Agent" }
					}
				},
				{
					CoreWellknownAccountNameNtServiceMsSqlServer,
					new Dictionary<String, String>
					{
						{ "en-US", "NT SERVICE\\MSSQLServer" },
						{ "en-GB", "NT SERVICE\\MSSQLServer" },
						{ "de-DE", "NT SERVICE\\MSSQLServer" }
					}
				},
				{
					CoreWellknownAccountNameNtServiceAccountPrefix,
					new Dictionary<String, String>
					{
						{ "en-US", "NT Service Account Prefix" },
						{ "en-GB", "NT Service Account Prefix" },
						{ "de-DE", "NT Service Account Prefix" }
					}
				},
				{
					CoreWellknownAccountNameAppPoolIdPrefix,
					new Dictionary<String, String>
					{
						{ "en-US", "App Pool ID prefix" },
						{ "en-GB", "App Pool ID prefix" },
						{ "de-DE", "App Pool ID prefix" }
					}
				},
				{
					CoreWellknownAccountNameNtVirtualMachineVirtualMachines,
					new Dictionary<String, String>
					{
						{ "en-US", "NT Virtual Machine\\Virtual Machines" },
						{ "en-GB", "NT Virtual Machine\\Virtual Machines" },
						{ "de-DE", "NT Virtual Machine\\Virtual Machines" }
					}
				},
				{
					CoreWellknownAccountNameVirtualServiceVirtualMachineIdPrefix,
					new Dictionary<String, String>
					{
						{ "en-US", "Virtual Service (Virtual Machine) ID prefix" },
						{ "en-GB", "Virtual Service (Virtual Machine) ID prefix" },
						{ "de-DE", "Virtual Service (Virtual Machine) ID prefix" }
					}
				},
				{
					CoreWellknownAccountNameUserModeDrivers,
					new Dictionary<String, String>
					{
						{ "en-US", "User Mode Drivers" },
						{ "en-GB", "User Mode Drivers" },
						{ "de-DE", "User Mode Drivers" }
					}
				},
				{
					CoreWellknownAccountNameUserModeDriverIdPrefix,
					new Dictionary<String, String>
					{
						{ "en-US", "User Mode Driver ID prefix" },
						{ "en-GB", "User Mode Driver ID prefix" },
						{ "de-DE", "User Mode Driver ID prefix" }
					}
				},
				{
					CoreWellknownAccountNameCloudInfrastructureServicesIdPrefix,
					new Dictionary<String, String>
					{
						{ "en-US", "Cloud Infrastructure Services ID prefix" },
						{ "en-GB", "Cloud Infrastructure Services ID prefix" },
						{ "de-DE", "Cloud Infrastructure Services ID prefix" }
					}
				},
				{
					CoreWellknownAccountNameWmiHostIdPrefix,
					new Dictionary<String, String>
					{
						{ "en-US", "WMI Host ID prefix" },
						{ "en-GB", "WMI Host ID prefix" },
						{ "de-DE", "WMI Host ID prefix" }
					}
				},
				{
					CoreWellknownAccountNameTaskIdPrefix,
					new Dictionary<String, String>
					{
						{ "en-US", "Task ID prefix" },
						{ "en-GB", "Task ID prefix" },
						{ "de-DE", "Task ID prefix" }
					}
				},
				{
					CoreWellknownAccountNameNfsIdPrefix,
					new Dictionary<String, String>
					{
						{ "en-US", "NFS ID prefix" },
						{ "en-GB", "NFS ID prefix" },
						{ "de-DE", "NFS ID prefix" }
					}
				},
				{
					CoreWellknownAccountNameComIdPrefix,
					new Dictionary<String, String>
					{
						{ "en-US", "COM ID prefix" },
						{ "en-GB", "COM ID prefix" },
						{ "de-DE", "COM ID prefix" }
					}
				},
				{
					CoreWellknownAccountNameEnterpriseDomainControllers,
					new Dictionary<String, String>
					{
						{ "en-US", "Enterprise Domain Controllers" },
						{ "en-GB", "Enterprise Domain Controllers" },
						{ "de-DE", "Enterprise Domain Controllers" }
					}
				},
				{
					CoreWellknownAccountNameWindowsManagerWindowsManagerGroup,
					new Dictionary<String, String>
					{
						{ "en-US", "Windows Manager\\Windows Manager Group" },
						{ "en-GB", "Windows Manager\\Windows Manager Group" },
						{ "de-DE", "Windows Manager\\Windows Manager Group" }
					}
				},
				{
					CoreWellknownAccountNameWindowManagerIdPrefix,
					new Dictionary<String, String>
					{
						{ "en-US", "Window Manager ID prefix" },
						{ "en-GB", "Window Manager ID prefix" },
						{ "de-DE", "Window Manager ID prefix" }
					}
				},
				{
					CoreWellknownAccountNameRdvGfxIdPrefix,
					new Dictionary<String, String>
					{
						{ "en-US", "RDV GFX ID prefix" },
						{ "en-GB", "RDV GFX ID prefix" },
						{ "de-DE", "RDV GFX ID prefix" }
					}
				},
				{
					CoreWellknownAccountNameDasHostIdPrefix,
					new Dictionary<String, String>
					{
						{ "en-US", "DAS Host ID prefix" },
						{ "en-GB", "DAS Host ID prefix" },
						{ "de-DE", "DAS Host ID prefix" }
					}
				},
				{
					CoreWellknownAccountNameFontDriverHostUmfd3,
					new Dictionary<String, String>
					{
						{ "en-US", "Font Driver Host\\UMFD-3" },
						{ "en-GB", "Font Driver Host\\UMFD-3" },
						{ "de-DE", "Font Driver Host\\UMFD-3" }
					}
				},
				{
					CoreWellknownAccountNameLocalAccount,
					new Dictionary<String, String>
					{
						{ "en-US", "Local Account" },
						{ "en-GB", "Local Account" },
						{ "de-DE", "Local Account" }
					}
				},
				{
					CoreWellknownAccountNameLocalAccountAndMemberOfAdministratorsGroup,
					new Dictionary<String, String>
					{
						{ "en-US", "Local Account and Member of Administrators Group" },
						{ "en-GB", "Local Account and Member of Administrators Group" },
						{ "de-DE", "Local Account and Member of Administrators Group" }
					}
				},
				{
					CoreWellknownAccountNameOtherOrganization,
					new Dictionary<String, String>
					{
						{ "en-US", "Other Organization" },
						{ "en-GB", "Other Organization" },
						{ "de-DE", "Other Organization" }
					}
				},
				{
					CoreWellknownAccountNameEntraIdUser,
					new Dictionary<String, String>
					{
						{ "en-US", "Entra ID User" },
						{ "en-GB", "Entra ID User" },
						{ "de-DE", "Entra ID User" }
					}
				},
				{
					CoreWellknownAccountNameAllAppPackages,
					new Dictionary<String, String>
					{
						{ "en-US", "All APP Packages" },
						{ "en-GB", "All APP Packages" },
						{ "de-DE", "All APP Packages" }
					}
				},
				{
					CoreWellknownAccountNameWellknownAdministratorOfWdac,
					new Dictionary<String, String>
					{
						{ "en-US", "Wellknown Administrator of WDAC" },
						{ "en-GB", "Wellknown Administrator of WDAC" },
						{ "de-DE", "Wellknown Administrator of WDAC" }
					}
				},
				{
					CoreWellknownAccountNameNotResolvableAdSid,
					new Dictionary<String, String>
					{
						{ "en-US", "Active Directory does not resolve capability SID to names. This behavior is by design." },
						{ "en-GB", "Active Directory does not resolve capability SID to names. This behavior is by design." },
						{ "de-DE", "Active Directory does not resolve capability SID to names. This behavior is by design." }
					}
				},
				{
					CoreWellknownAccountNameUntrustedMandatoryLevel,
					new Dictionary<String, String>
					{
						{ "en-US", "Untrusted Mandatory Level" },
						{ "en-GB", "Untrusted Mandatory Level" },
						{ "de-DE", "Untrusted Mandatory Level" }
					}
				},
				{
					CoreWellknownAccountNameLowMandatoryLevel,
					new Dictionary<String, String>
					{
						{ "en-US", "Low Mandatory Level" },
						{ "en-GB", "Low Mandatory Level" },
						{ "de-DE", "Low Mandatory Level" }
					}
				},
				{
					CoreWellknownAccountNameMediumMandatoryLevel,
					new Dictionary<String, String>
					{
						{ "en-US", "Medium Mandatory Level" },
						{ "en-GB", "Medium Mandatory Level" },
						{ "de-DE", "Medium Mandatory Level" }
					}
				},
				{
					CoreWellknownAccountNameMediumPlusMandatoryLevel,
					new Dictionary<String, String>
					{
						{ "en-US", "Medium Plus Mandatory Level" },
						{ "en-GB", "Medium Plus Mandatory Level" },
						{ "de-DE", "Medium Plus Mandatory Level" }
					}
				},
				{
					CoreWellknownAccountNameHighMandatoryLevel,
					new Dictionary<String, String>
					{
						{ "en-US", "High Mandatory Level" },
						{ "en-GB", "High Mandatory Level" },
						{ "de-DE", "High Mandatory Level" }
					}
				},
				{
					CoreWellknownAccountNameSystemMandatoryLevel,
					new Dictionary<String, String>
					{
						{ "en-US", "System Mandatory Level" },
						{ "en-GB", "System Mandatory Level" },
						{ "de-DE", "System Mandatory Level" }
					}
				},
				{
					CoreWellknownAccountNameProtectedProcessMandatoryLevel,
					new Dictionary<String, String>
					{
						{ "en-US", "Protected Process Mandatory Level" },
						{ "en-GB", "Protected Process Mandatory Level" },
						{ "de-DE", "Protected Process Mandatory Level" }
					}
				},
				{
					CoreWellknownAccountNameSecureProcessMandatoryLevel,
					new Dictionary<String, String>
					{
						{ "en-US", "Secure Process Mandatory Level" },
						{ "en-GB", "Secure Process Mandatory Level" },
						{ "de-DE", "Secure Process Mandatory Level" }
					}
				},
				{
					CoreWellknownAccountNameAuthenticationAuthorityAssertedIndentity,
					new Dictionary<String, String>
					{
						{ "en-US", "Authentication Authority Asserted Indentity" },
						{ "en-GB", "Authentication Authority Asserted Indentity" },
						{ "de-DE", "Authentication Authority Asserted Indentity" }
					}
				},
				{
					CoreWellknownAccountNameServiceAssertedIdentity,
					new Dictionary<String, String>
					{
						{ "en-US", "Service Asserted Identity" },
						{ "en-GB", "Service Asserted Identity" },
						{ "de-DE", "Service Asserted Identity" }
					}
				},
				{
					CoreWellknownAccountNameFreshPublicKeyIdentity,
					new Dictionary<String, String>
					{
						{ "en-US", "Fresh Public Key Identity" },
						{ "en-GB", "Fresh Public Key Identity" },
						{ "de-DE", "Fresh Public Key Identity" }
					}
				},
				{
					CoreWellknownAccountNameKeyTrustIdentity,
					new Dictionary<String, String>
					{
						{ "en-US", "Key Trust Identity" },
						{ "en-GB", "Key Trust Identity" },
						{ "de-DE", "Key Trust Identity" }
					}
				},
				{
					CoreWellknownAccountNameKeyPropertyMfa,
					new Dictionary<String, String>
					{
						{ "en-US", "Key Property MFA" },
						{ "en-GB", "Key Property MFA" },
						{ "de-DE", "Key Property MFA" }
					}
				},
				{
					CoreWellknownAccountNameKeyPropertyAttestation,
					new Dictionary<String, String>
					{
						{ "en-US", "Key Property Attestation" },
						{ "en-GB", "Key Property Attestation" },
						{ "de-DE", "Key Property Attestation" }
					}
				},
				{
					CoreWellknownAccountNameAdministrator,
					new Dictionary<String, String>
					{
						{ "en-US", "Administrator" },
						{ "en-GB", "Administrator" },
						{ "de-DE", "Administrator" }
					}
				},
				{
					CoreWellknownAccountDisplayName,
					new Dictionary<String, String>
					{
						{ "en-US", "{0}\\{1}" },
						{ "en-GB", "{0}\\{1}" },
						{ "de-DE", "{0}\\{1}" }
					}
				}
			};
		}
	}
	#pragma warning restore 1591
}
