/*
 * Supplies the localized texts of the configuration units and hands them to the localization
 * service when the service loads. Each public integer constant is an id. The private dictionary
 * maps each id to a second dictionary, from culture name to text, and a field initializer fills it
 * while the instance is constructed, so the table is complete before Load runs. The Load override
 * calls the base implementation and then passes the whole table to the injected ILanguageStrings
 * instance in a single RegisterLanguageStrings call. Because the ids are public const values,
 * other code can name a text by its constant. For texts with placeholders, the caller supplies the
 * format arguments.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.localization;
using welvanix.core.framework.services;
using System.Collections.Generic;

namespace welvanix.core.configuration.services
{
    /// <summary>
    /// This service only supplies localized message text for configuration units, keyed by integer
    /// ids. The hundreds digit of an id groups it by area: 1xx core, 2xx the rabbitmq sub-module,
    /// 3xx SQL Server, 4xx license, 5xx Windows features, 6xx IIS and 7xx user management. New ids
    /// should go into the block of their area so they do not collide with the ids of another area.
    /// </summary>
    public sealed class ConfigurationLanguageStringResourceService : Service
    {
        #region Constant defintions
        
        // string resources of the welvanix.core.configuration module in category 1xx
        
        public const int ConfigurationCoreUnitCaption = 100;
        /// <summary>
        /// The text for this id and for 100 contains a {0} placeholder, so callers have to pass one
        /// format argument for it.
        /// </summary>
        public const int ConfigurationCoreTestingUnitConfiguration = 101;

        /// <summary>
        /// Ids 150 and 151 are the success and failure markers. The German text for 150 means
        /// "successful", not "OK", so it is longer than the English one.
        /// </summary>
        public const int ConfigurationCoreSymbolsSucceeded = 150;
        /// <summary>
        /// Id 151 is the failure counterpart of 150, and neither text has a placeholder. The German
        /// markers differ a lot in length from the English ones: 'ERFOLGREICH' has 11 characters
        /// against 2 for 'OK', and 'FEHLGESCHLAGEN' has 14 against 6 for 'FAILED'. Any fixed-width
        /// display of these markers has to allow for the longest culture.
        /// </summary>
        public const int ConfigurationCoreSymbolsFailed = 151;

        // string resources of the welvanix.core.software.rabbitmq.configuration sub-module in category 200

        public const int ConfigurationRabbitmqXyz = 200;

        // string resources of the welvanix.core.configuration module in category 300

        public const int ConfigurationMssqlServerLabel = 300;
        /// <summary>
        /// Within the SQL Server block each setting takes its own group of ten ids: label at x0,
        /// description at x1, then its error texts. Ids 304, 307 and 309 are unused, so there are
        /// gaps in the numbering.
        /// </summary>
        public const int ConfigurationMssqlServerDescription = 301;
        /// <summary>
        /// Ids 302 and 303 sit at positions x2 and x3 after the server label and description, so
        /// the server setting fills 300 to 303. The text for 302 covers a server entry that was
        /// left empty. Neither text has a placeholder.
        /// </summary>
        public const int ConfigurationMssqlServerErrorNotSpecified = 302;
        /// <summary>
        /// Id 303 is the text for a server entry that is present but malformed. The instance
        /// setting that follows starts at 305, inside the same 300 to 309 decade as the server. The
        /// database setting is the one that starts again on a round ten, at 310.
        /// </summary>
        public const int ConfigurationMssqlServerErrorWrongFormat = 303;

        /// <summary>
        /// The instance setting has no "not specified" error because an empty instance name selects
        /// the default instance, as its description says.
        /// </summary>
        public const int ConfigurationMssqlInstanceLabel = 305;
        /// <summary>
        /// Id 306 is one above the instance label at 305 and keeps the label-then-description order
        /// of the other settings. Its text has no placeholder. Its meaning matters for validation:
        /// an empty instance value is described to the user as a valid choice.
        /// </summary>
        public const int ConfigurationMssqlInstanceDescription = 306;
        /// <summary>
        /// Id 308 is the format error for the instance. Id 307, where a "not specified" error would
        /// go by the pattern of this block, is not defined.
        /// </summary>
        public const int ConfigurationMssqlInstanceErrorWrongFormat = 308;
        
        /// <summary>
        /// The database setting fills 310 to 313 in the full order label, description,
        /// not-specified error, wrong-format error. That is the same four-step layout the server
        /// uses at 300 to 303.
        /// </summary>
        public const int ConfigurationMssqlDatabaseLabel = 310;
        /// <summary>
        /// Id 311 is a plain description with no placeholder. It is shown next to the label 310 and
        /// describes the value, not an error state.
        /// </summary>
        public const int ConfigurationMssqlDatabaseDescription = 311;
        /// <summary>
        /// Unlike the instance, the database setting has a not-specified text. So an empty database
        /// name has its own message in every culture, while an empty instance name has none.
        /// </summary>
        public const int ConfigurationMssqlDatabaseErrorNotSpecified = 312;
        /// <summary>
        /// Id 313 is the last database id. Ids 314 to 319 are not defined, and the next setting
        /// starts at 320. A new database error would fit into that free range without moving any
        /// existing constant.
        /// </summary>
        public const int ConfigurationMssqlDatabaseErrorWrongFormat = 313;

        /// <summary>
        /// The description for this flag tells the user that true means Windows account credentials
        /// and false means a user ID and password. The domain and password texts refer back to that
        /// same true/false meaning.
        /// </summary>
        public const int ConfigurationMssqlIntegratedSecurityLabel = 320;
        /// <summary>
        /// All three cultures name the literal values true and false in the 321 text, the German
        /// one included ('dann false', 'dann true'). A change to how this flag is entered therefore
        /// affects the wording in every culture. The flag has only a label and a description; ids
        /// 322 to 329 are not defined, so no error text exists for it.
        /// </summary>
        public const int ConfigurationMssqlIntegratedSecurityDescription = 321;

        /// <summary>
        /// The domain setting uses 330 to 332: label, description and one error. It has no
        /// not-specified text, so this table has no message for an empty domain name.
        /// </summary>
        public const int ConfigurationMssqlUserDomainNameLabel = 330;
        /// <summary>
        /// The text for 331 ties the domain to the case where the integrated-security flag
        /// described at 321 is true, and it writes '(true)' in each culture. If that flag's
        /// accepted values change, this text must follow.
        /// </summary>
        public const int ConfigurationMssqlUserDomainNameDescription = 331;
        /// <summary>
        /// Id 332 sits at position x2, where the database keeps its not-specified text, but here it
        /// is a wrong-format text. The x-positions therefore do not mean the same kind of message
        /// across settings. Callers must pick the constant by name, not by working out an offset.
        /// </summary>
        public const int ConfigurationMssqlUserDomainNameErrorIllegalDomainName = 332;
        
        /// <summary>
        /// The user name setting takes 340 to 342, and the password setting the same positions ten
        /// ids higher at 350 to 352. Each has label, description and a single error at x2.
        /// </summary>
        public const int ConfigurationMssqlUserNameLabel = 340;
        /// <summary>
        /// Unlike the domain text at 331, the text for 341 does not mention the true/false flag. It
        /// only describes the user for the SQL Server connection. The text has no placeholder.
        /// </summary>
        public const int ConfigurationMssqlUserNameDescription = 341;
        /// <summary>
        /// Id 342 is a wrong-format text. No separate id exists for an empty user name, so this
        /// table offers no not-specified message for that field.
        /// </summary>
        public const int ConfigurationMssqlUserNameErrorIllegalName = 342;
        
        /// <summary>
        /// The password label at 350 begins the last field group of the SQL Server block before the
        /// summary captions. Ids 343 to 349 and 353 to 369 stay free.
        /// </summary>
        public const int ConfigurationMssqlUserPasswordLabel = 350;
        /// <summary>
        /// Id 351 is a plain description with no placeholder, shown beside the label 350.
        /// </summary>
        public const int ConfigurationMssqlUserPasswordDescription = 351;
        /// <summary>
        /// Id 352 is the only error of the password group. It is for a password that was not given,
        /// not for a wrong format. No password format text exists in this table.
        /// </summary>
        public const int ConfigurationMssqlUserPasswordErrorEmptyPassword = 352;
        
        /// <summary>
        /// Ids 370 to 374 are summary captions. The texts for 373 and 374 take the account name as
        /// {0} and add the account type after it.
        /// </summary>
        public const int ConfigurationMssqlSummarySource = 370;
        /// <summary>
        /// Id 370 holds the same text, 'SQL Server', in every culture as id 300, but the two are
        /// separate entries. Editing one leaves the other unchanged. Id 371 is a one-word caption
        /// with no placeholder.
        /// </summary>
        public const int ConfigurationMssqlSummaryDataBase = 371;
        /// <summary>
        /// Id 372 is a one-word caption ('Account', 'Konto') with no placeholder. Unlike 373 and
        /// 374, it needs no format arguments.
        /// </summary>
        public const int ConfigurationMssqlSummaryAccount = 372;
        /// <summary>
        /// The caller picks either 373 or 374 depending on the integrated-security setting. Both
        /// need exactly one format argument.
        /// </summary>
        public const int ConfigurationMssqlSummaryAccountIntegrated = 373;
        /// <summary>
        /// Worked example: with the account name svc, the en-US text of 374 formats to 'svc
        /// (SQL-Account)' and that of 373 to 'svc (Windows-Account)'. The German texts replace
        /// Account with Konto. Only the suffix differs, so the account name always comes first.
        /// </summary>
        public const int ConfigurationMssqlSummaryAccountNotIntegrated = 374;
        
        /// <summary>
        /// Ids 390 and 391 are errors for the connection as a whole, not for a single field.
        /// </summary>
        public const int ConfigurationMssqlErrorRemotingException = 390;
        /// <summary>
        /// Id 391 reports that the connection settings as a whole are invalid. Id 390 is for the
        /// service behind the storage connection being unreachable. Neither text carries a
        /// placeholder, so the exception details are not part of these messages.
        /// </summary>
        public const int ConfigurationMssqlErrorConfigurationInvalid = 391;
        
        // string resources of the welvanix.core.configuration module in category 400
        
        public const int ConfigurationLicenseLicenseFileLabel = 400;
        /// <summary>
        /// License ids 400 to 410 run without gaps: the file path field first, then the license
        /// state errors, then the summary captions.
        /// </summary>
        public const int ConfigurationLicenseLicenseFileDescription = 401;
        /// <summary>
        /// Ids 402 to 404 cover the path field. Id 402 is for no file given, 403 for a path whose
        /// form is invalid, and 404 for a path to a file that does not exist. Each is a complete
        /// sentence without a placeholder, so the path itself does not appear in the message.
        /// </summary>
        public const int ConfigurationLicenseLicenseFileErrorNotSpecified = 402;
        /// <summary>
        /// The text for 403 is about an invalid path, not about the license contents. Problems with
        /// the license itself have their own ids at 405 and 406.
        /// </summary>
        public const int ConfigurationLicenseLicenseFileErrorWrongFormat = 403;
        /// <summary>
        /// Id 404 is the last error tied to the file field. From 405 on, the texts describe the
        /// state of the license rather than the file path.
        /// </summary>
        public const int ConfigurationLicenseLicenseFileErrorFileNotFound = 404;
        /// <summary>
        /// Ids 405 and 406 are short status phrases rather than sentences. They end without a
        /// period in all three cultures and carry no placeholder. A caller that puts them into a
        /// sentence has to supply any punctuation itself.
        /// </summary>
        public const int ConfigurationLicenseErrorNotLicensed = 405;
        /// <summary>
        /// Id 406 is the expiry state. It directly follows 405, so both license state texts sit
        /// between the file errors and the summary captions.
        /// </summary>
        public const int ConfigurationLicenseErrorLicenseExpired = 406;
        /// <summary>
        /// Ids 407 to 410 are captions for the license summary and have no placeholders. For 407
        /// and 410 the German text equals the English one ('Edition', 'Maintenance'). Only the
        /// culture key tells these entries apart within each id.
        /// </summary>
        public const int ConfigurationLicenseSummaryEdition = 407;
        /// <summary>
        /// Id 408 is a caption only. It holds no placeholder, so the value shown with it does not
        /// come from this table.
        /// </summary>
        public const int ConfigurationLicenseSummaryIssued = 408;
        /// <summary>
        /// Id 409 is the caption for the license period. Like the other summary captions, it has no
        /// placeholder and ends without punctuation.
        /// </summary>
        public const int ConfigurationLicenseSummaryLicensePeriod = 409;
        /// <summary>
        /// Id 410 is the highest license id, so 411 to 499 are free. Adding a license text needs
        /// both a constant in that range and exactly one matching entry in moduleLanguageStrings.
        /// </summary>
        public const int ConfigurationLicenseSummaryMaintenance = 410;
        
        // string resources of the welvanix.core.configuration module in category 500
        
        public const int ConfigurationWindowsFeaturesInstallLabel = 500;
        /// <summary>
        /// The description asks the user to type 'true' to install the missing features. The code
        /// that handles this setting has to accept that literal word.
        /// </summary>
        public const int ConfigurationWindowsFeaturesInstallDescription = 501;
        /// <summary>
        /// The names ending in Format mark texts with a {0} placeholder, here the list of features.
        /// Changing the placeholders changes the arguments callers must pass.
        /// </summary>
        public const int ConfigurationWindowsFeaturesInstallErrorRestartRequiredFormat = 502;
        /// <summary>
        /// Id 503 takes the list of missing features as {0}, in the same argument position that 502
        /// uses for the features that still need a restart. Worked example: with the argument 'A,
        /// B', the en-US text of 503 reads 'Following features are missing: A, B'. The list is
        /// inserted as one string, so the caller has to join the names.
        /// </summary>
        public const int ConfigurationWindowsFeaturesInstallErrorMissingFeaturesFormat = 503;
        /// <summary>
        /// Ids 504 to 506 are summary captions without placeholders, one for each feature state:
        /// already enabled, enabled after a restart, and missing. They follow directly after the
        /// two format errors.
        /// </summary>
        public const int ConfigurationWindowsFeaturesSummaryEnabledFeatures = 504;
        /// <summary>
        /// Id 505 is the caption for features that only become active after a restart. It pairs
        /// with the 502 error text, which lists those features.
        /// </summary>
        public const int ConfigurationWindowsFeaturesSummaryEnabledAfterRestart = 505;
        /// <summary>
        /// Id 506 is the caption for the missing state and pairs with the 503 error text. It ends
        /// the Windows features block, so 507 to 599 are free.
        /// </summary>
        public const int ConfigurationWindowsFeaturesSummaryMissingFeatures = 506;
        
        // string resources of the welvanix.core.configuration module in category 600
        
        public const int ConfigurationIisPortLabel = 600;
        /// <summary>
        /// The IIS ids do not follow the per-setting decades of the SQL Server block. Ids 600 to
        /// 605 hold label and description pairs for port, certificate and install, and the error
        /// texts follow from 606 on. Id 601 is the port description.
        /// </summary>
        public const int ConfigurationIisPortDescription = 601;
        /// <summary>
        /// Id 602 is the certificate label. It pairs with 603, which is the only IIS text with a
        /// placeholder.
        /// </summary>
        public const int ConfigurationIisCertificateLabel = 602;
        /// <summary>
        /// The {0} placeholder is filled with the list of certificates. The description asks the
        /// user to type 'new' or 'auto', so those words must match what the certificate handling
        /// code accepts.
        /// </summary>
        public const int ConfigurationIisCertificateDescriptionFormat = 603;
        /// <summary>
        /// Ids 604 and 605 belong to the install flag. The text for 605 asks for the literal word
        /// true, in the same way as 501 does for Windows features. Both texts must stay in step
        /// with the value the install handling accepts.
        /// </summary>
        public const int ConfigurationIisInstallLabel = 604;
        /// <summary>
        /// The texts for 605 also say that entering true re-applies an existing integration, not
        /// only a first install. None of the three cultures has a placeholder.
        /// </summary>
        public const int ConfigurationIisInstallDescription = 605;
        /// <summary>
        /// Both 606 and 607 name the port range 1 to 65535, which is the valid TCP port range. 606
        /// is for input that is not a number, and 607 is for a number outside the range.
        /// </summary>
        public const int ConfigurationIisPortErrorWrongType = 606;
        /// <summary>
        /// For input such as 'abc' the text of 606 fits, and for 70000 the text of 607 fits,
        /// because 70000 is above 65535. The texts of both ids write out the bounds 1 and 65535.
        /// Changing the accepted range therefore means editing both ids in all three cultures.
        /// </summary>
        public const int ConfigurationIisPortErrorOutOfRange = 607;
        /// <summary>
        /// Id 608 is for an empty certificate value. Its text says that either a thumbprint or one
        /// of the options must be given. Those options are the words the text of 603 asks the user
        /// to type.
        /// </summary>
        public const int ConfigurationIisCertificateErrorNoValue = 608;
        /// <summary>
        /// Ids 609 to 611 are used together. 609 is the caption, and the status shown after it is
        /// either 610 or 611.
        /// </summary>
        public const int ConfigurationIisInstallSummaryLabel = 609;
        /// <summary>
        /// Id 610 is the positive status shown after the caption 609. It has no placeholder.
        /// </summary>
        public const int ConfigurationIisInstallSummaryOk = 610;
        /// <summary>
        /// Id 611 is the negative status after 609, and it ends the IIS block. Ids 612 to 699 are
        /// free for new IIS texts.
        /// </summary>
        public const int ConfigurationIisInstallSummaryFail = 611;

        // string resources of the welvanix.core.configuration module in category 700
        
        public const int ConfigurationUserManagementAdminGroupNameLabel = 700;
        /// <summary>
        /// The admin group uses 700 to 706 without gaps: label, description, three errors, then two
        /// summaries. Ids 707 to 709 are free before the admin user block.
        /// </summary>
        public const int ConfigurationUserManagementAdminGroupNameDescription = 701;
        /// <summary>
        /// This text takes two arguments: {0} is the local account and {1} is the domain group.
        /// </summary>
        public const int ConfigurationUserManagementAdminGroupNameErrorNoLocalMemberOfDomainGroup = 702;
        /// <summary>
        /// Id 703 is for the case where no group is configured at all and has no placeholder. Id
        /// 704 is for a configured name that does not exist and takes that name.
        /// </summary>
        public const int ConfigurationUserManagementAdminGroupNameErrorNoAdminGroupConfigured = 703;
        /// <summary>
        /// The texts for 704 and 713 take the name of the group or account that was not found as
        /// {0}.
        /// </summary>
        public const int ConfigurationUserManagementAdminGroupNameErrorNoAdminGroupExist = 704;
        /// <summary>
        /// Ids 705 and 706 differ only in whether the group is local or a domain group. Each takes
        /// the group name as {0}.
        /// </summary>
        public const int ConfigurationUserManagementAdminGroupNameSummaryLocal = 705;
        /// <summary>
        /// Worked example: for a group named Admins, the en-US text of 706 begins 'All members of
        /// the domain group Admins', with Admins in place of {0}. Id 705 gives the same sentence
        /// with 'local' instead of 'domain'.
        /// </summary>
        public const int ConfigurationUserManagementAdminGroupNameSummaryDomain = 706;

        /// <summary>
        /// The admin user uses 710 to 714 in the group's order: label, description, not configured,
        /// does not exist, summary. It has no counterpart to the membership error at 702.
        /// </summary>
        public const int ConfigurationUserManagementAdminUserNameLabel = 710;
        /// <summary>
        /// Id 711 is a plain description with no placeholder. Its text allows either a local or a
        /// domain user.
        /// </summary>
        public const int ConfigurationUserManagementAdminUserNameDescription = 711;
        /// <summary>
        /// Id 712 is for no admin account being configured. Like its group counterpart 703, it has
        /// no placeholder.
        /// </summary>
        public const int ConfigurationUserManagementAdminUserNameErrorNoAdminUserConfigured = 712;
        /// <summary>
        /// Id 713 is for a configured account that is not found. It takes the account name as its
        /// only argument.
        /// </summary>
        public const int ConfigurationUserManagementAdminUserNameErrorNoAdminUserExist = 713;
        /// <summary>
        /// This text takes two arguments: {0} is the account and {1} is the administrator group.
        /// </summary>
        public const int ConfigurationUserManagementAdminUserNameSummary = 714;
        #endregion Constant defintions

        /// <summary>
        /// The attribute asks for this field to be filled at RunLevel.Load. Load below calls a
        /// method on the field directly, so if the field were still null at that point, the call
        /// would throw NullReferenceException and no strings would be registered.
        /// </summary>
        [InjectedService(RunLevel.Load)]
        #pragma warning disable 169
        private ILanguageStrings languageStrings;
        #pragma warning restore 169

        #region Service overrides
        
        /// <summary>
        /// Overrides the base Load. Its only own work is to pass the complete table to the
        /// localization service. Nothing in this class changes the table after construction, so
        /// adding a text means changing the initializer and the constants, not this method.
        /// </summary>
        protected override void Load()
        {
            // If base.Load throws, the registration below is never reached, so none of this
            // module's strings become available.
            base.Load();
            // Load registers the whole table in one call, so the injected localization service has
            // to be set before Load runs. The InjectedService attribute on the field requests it
            // at the startup run level. base.Load comes first so the base service finishes its own
            // loading before these strings are handed on.
            languageStrings.RegisterLanguageStrings(moduleLanguageStrings);
        }
        
        #endregion  Service overrides

        #region Object members to support the resource management functionality
        
        /// <summary>
        /// The keys are the numeric constants above, and each value maps a culture name ("en-US",
        /// "en-GB", "de-DE") to its text. A collection initializer calls Add for every entry, so
        /// two entries with the same constant throw ArgumentException while the field initializer
        /// runs, and construction of the service fails. Every new constant therefore needs exactly
        /// one entry here, and every entry should supply all three cultures so that no language is
        /// left without the text.
        /// </summary>
        private readonly Dictionary<int, Dictionary<string, string>> moduleLanguageStrings = new Dictionary<int, Dictionary<string, string>>
        {
            { // scope: welvanix.core.configuration
                ConfigurationCoreUnitCaption,
                new Dictionary<string, string>
                {
                    { "en-US", "Configuration for {0}" },
                    { "en-GB", "Configuration for {0}" },
                    { "de-DE", "Konfiguration für {0}" }
                }
            },
            { // scope: welvanix.core.configuration
                ConfigurationCoreTestingUnitConfiguration,
                new Dictionary<string, string>
                {
                    { "en-US", "Test & save {0} configuration ..." },
                    { "en-GB", "Test & save {0} configuration ..." },
                    { "de-DE", "Teste und speichere {0} Konfiguration ..." }
                }
            },
            {
                ConfigurationCoreSymbolsSucceeded,
                new Dictionary<string, string>
                {
                    { "en-US", "OK" },
                    { "en-GB", "OK" },
                    { "de-DE", "ERFOLGREICH" }
                }
            } ,
            {
                ConfigurationCoreSymbolsFailed,
                new Dictionary<string, string>
                {
                    { "en-US", "FAILED" },
                    { "en-GB", "FAILED" },
                    { "de-DE", "FEHLGESCHLAGEN" }
                }
            } ,
            { // sub-module: welvanix.core.software.rabbitmq.configuration
            ConfigurationRabbitmqXyz,
                new Dictionary<string, string>
                
                {
                    { "en-US", "xyz" },
                    { "en-GB", "xyz" },
                    { "de-DE", "xyz" }
                }
            },
            { // scope: welvanix.core.software.sqlserver.configuration
                ConfigurationMssqlServerLabel,
                new Dictionary<string, string>
                {
                    { "en-US", "SQL Server" },
                    { "en-GB", "SQL Server" },
                    { "de-DE", "SQL Server" }
                }
            },
            { // scope: welvanix.core.software.sqlserver.configuration
                ConfigurationMssqlServerDescription,
                new Dictionary<string, string>
                {
                    { "en-US", "The name or network address of the SQL Server to connect to." },
                    { "en-GB", "The name or network address of the SQL Server to connect to." },
                    { "de-DE", "Der Name oder die Netzwerkadresse des SQL Servers, mit dem eine Verbindung hergestellt werden soll." }
                }
            },
            { // scope: welvanix.core.software.sqlserver.configuration
                ConfigurationMssqlServerErrorNotSpecified,
                new Dictionary<string, string>
                {
                    { "en-US", "No SQL Server specified." },
                    { "en-GB", "No SQL Server specified." },
                    { "de-DE", "Es wurde kein SQL Server angegeben." }
                }
            },
            { // scope: welvanix.core.software.sqlserver.configuration
                ConfigurationMssqlServerErrorWrongFormat,
                new Dictionary<string, string>
                {
                    { "en-US", "The SQL Server has the wrong format." },
                    { "en-GB", "The SQL Server has the wrong format." },
                    { "de-DE", "Der SQL Server hat ein falsches Format." }
                }
            },
            { // scope: welvanix.core.software.sqlserver.configuration
                ConfigurationMssqlInstanceLabel,
                new Dictionary<string, string>
                {
                    { "en-US", "SQL instance" },
                    { "en-GB", "SQL instance" },
                    { "de-DE", "SQL Instanz" }
                }
            },
            { // scope: welvanix.core.software.sqlserver.configuration
                ConfigurationMssqlInstanceDescription,
                new Dictionary<string, string>
                {
                    { "en-US", "The name of SQL instance to connect to. Leave this name empty to use the default instance" },
                    { "en-GB", "The name of SQL instance to connect to. Leave this name empty to use the default instance." },
                    { "de-DE", "Der Name der SQL Instanz, mit dem eine Verbindung hergestellt werden soll. Belassen Sie diesen Namen " +
                               "leer, um die Standard-Instanz zu verwenden." }
                }
            },
            { // scope: welvanix.core.software.sqlserver.configuration
                ConfigurationMssqlInstanceErrorWrongFormat,
                new Dictionary<string, string>
                {
                    { "en-US", "The SQL instance has the wrong format." },
                    { "en-GB", "The SQL instance has the wrong format." },
                    { "de-DE", "Die SQL Instanz hat ein falsches Format." }
                }
            },
            { // scope: welvanix.core.software.sqlserver.configuration
                ConfigurationMssqlDatabaseLabel,
                new Dictionary<string, string>
                {
                    { "en-US", "Database name" },
                    { "en-GB", "Database name" },
                    { "de-DE", "Datenbank-Name" }
                }
            },
            { // scope: welvanix.core.software.sqlserver.configuration
                ConfigurationMssqlDatabaseDescription,
                new Dictionary<string, string>
                {
                    { "en-US", "The name of the database to be used." },
                    { "en-GB", "The name of the database to be used." },
                    { "de-DE", "Der Name der zu verwendenden Datenbank." }
                }
            },
            { // scope: welvanix.core.software.sqlserver.configuration
                ConfigurationMssqlDatabaseErrorNotSpecified,
                new Dictionary<string, string>
                {
                    { "en-US", "No database name specified." },
                    { "en-GB", "No database name specified." },
                    { "de-DE", "Es wurde kein Datenbank-Name angegeben." }
                }
            },
            { // scope: welvanix.core.software.sqlserver.configuration
                ConfigurationMssqlDatabaseErrorWrongFormat,
                new Dictionary<string, string>
                {
                    { "en-US", "The database name has the wrong format." },
                    { "en-GB", "database name has the wrong format." },
                    { "de-DE", "Der Datenbank-Name hat ein falsches Format." }
                }
            },
            { // scope: welvanix.core.software.sqlserver.configuration
                ConfigurationMssqlIntegratedSecurityLabel,
                new Dictionary<string, string>
                {
                    { "en-US", "Use Windows-Account" },
                    { "en-GB", "Use Windows-Account" },
                    { "de-DE", "Windows-Konto verwenden" }
                }
            },
            { // scope: welvanix.core.software.sqlserver.configuration
                ConfigurationMssqlIntegratedSecurityDescription,
                new Dictionary<string, string>
                {
                    { "en-US", "This indicates, whether User ID and Password are used in the connection (when false) or whether " +
                               "Windows account credentials are used for authentication (when true)." },
                    { "en-GB", "This indicates, whether User ID and Password are used in the connection (when false) or whether " +
                               "Windows account credentials are used for authentication (when true)." },
                    { "de-DE", "Hiermit legen Sie fest, ob in der Verbindung eine Benutzer-ID und ein Kennwort verwendet werden (dann false) " +
                               "oder ob zur Authentifizierung die Anmeldeinformationen eines Windows-Kontos verwendet werden (dann true)." }
                }
            },
            { // scope: welvanix.core.software.sqlserver.configuration
                ConfigurationMssqlUserDomainNameLabel,
                new Dictionary<string, string>
                {
                    { "en-US", "User Windows Domain" },
                    { "en-GB", "User Windows Domain" },
                    { "de-DE", "Benutzer Windows Domäne" }
                }
            },
            { // scope: welvanix.core.software.sqlserver.configuration
                ConfigurationMssqlUserDomainNameDescription,
                new Dictionary<string, string>
                {
                    { "en-US", "The name of the Windows user domain, if Windows account are used (true)." },
                    { "en-GB", "The name of the Windows user domain, if Windows account are used (true)." },
                    { "de-DE", "Der Name der Windows Benutzer-Domäne, wenn Windows-Konten verwendet werden (true)." }
                }
            },
            { // scope: welvanix.core.software.sqlserver.configuration
                ConfigurationMssqlUserDomainNameErrorIllegalDomainName,
                new Dictionary<string, string>
                {
                    { "en-US", "The Windows user domain name has the wrong format." },
                    { "en-GB", "The Windows user domain name has the wrong format." },
                    { "de-DE", "Die Windows Benutzer-Domäne hat ein falsches format." }
                }
            },
            { // scope: welvanix.core.software.sqlserver.configuration
                ConfigurationMssqlUserNameLabel,
                new Dictionary<string, string>
                {
                    { "en-US", "User Name" },
                    { "en-GB", "User Name" },
                    { "de-DE", "Benutzer Name" }
                }
            },
            { // scope: welvanix.core.software.sqlserver.configuration
                ConfigurationMssqlUserNameDescription,
                new Dictionary<string, string>
                {
                    { "en-US", "The name of the user to be used when connecting the SQL Server." },
                    { "en-GB", "The name of the user to be used when connecting the SQL Server." },
                    { "de-DE", "Der Name des Benutzers, der zur Herstellung der SQL-Server-Verbindung verwendet wird." }
                }
            },
            { // scope: welvanix.core.software.sqlserver.configuration
                ConfigurationMssqlUserNameErrorIllegalName,
                new Dictionary<string, string>
                {
                    { "en-US", "The user name has the wrong format." },
                    { "en-GB", "The user name has the wrong format." },
                    { "de-DE", "Der Benutzer-Name hat ein falsches format." }
                }
            },
            { // scope: welvanix.core.software.sqlserver.configuration
                ConfigurationMssqlUserPasswordLabel,
                new Dictionary<string, string>
                {
                    { "en-US", "User Password" },
                    { "en-GB", "User Password" },
                    { "de-DE", "Benutzer Kennwort" }
                }
            },
            { // scope: welvanix.core.software.sqlserver.configuration
                ConfigurationMssqlUserPasswordDescription,
                new Dictionary<string, string>
                {
                    { "en-US", "The password for the user when connecting the SQL Server." },
                    { "en-GB", "The password for the user when connecting the SQL Server." },
                    { "de-DE", "Das Kennwort des Benutzers, das zur Herstellung der SQL-Server-Verbindung verwendet wird." }
                }
            },
            { // scope: welvanix.core.software.sqlserver.configuration
                ConfigurationMssqlUserPasswordErrorEmptyPassword,
                new Dictionary<string, string>
                {
                    { "en-US", "The password has to be specified." },
                    { "en-GB", "The password has to be specified." },
                    { "de-DE", "Das Kennwort muss angegeben werden." }
                }
            },
            { // scope: welvanix.core.software.sqlserver.configuration
                ConfigurationMssqlSummarySource,
                new Dictionary<string, string>
                {
                    { "en-US", "SQL Server" },
                    { "en-GB", "SQL Server" },
                    { "de-DE", "SQL Server" }
                }
            },
            { // scope: welvanix.core.software.sqlserver.configuration
                ConfigurationMssqlSummaryDataBase,
                new Dictionary<string, string>
                {
                    { "en-US", "Database" },
                    { "en-GB", "Database" },
                    { "de-DE", "Datenbank" }
                }
            },
            { // scope: welvanix.core.software.sqlserver.configuration
                ConfigurationMssqlSummaryAccount,
                new Dictionary<string, string>
                {
                    { "en-US", "Account" },
                    { "en-GB", "Account" },
                    { "de-DE", "Konto" }
                }
            },
            { // scope: welvanix.core.software.sqlserver.configuration
                ConfigurationMssqlSummaryAccountIntegrated,
                new Dictionary<string, string>
                {
                    { "en-US", "{0} (Windows-Account)" },
                    { "en-GB", "{0} (Windows-Account)" },
                    { "de-DE", "{0} (Windows-Konto)" }
                }
            },
            { // scope: welvanix.core.software.sqlserver.configuration
                ConfigurationMssqlSummaryAccountNotIntegrated,
                new Dictionary<string, string>
                {
                    { "en-US", "{0} (SQL-Account)" },
                    { "en-GB", "{0} (SQL-Account)" },
                    { "de-DE", "{0} (SQL-Konto)" }
                }
            },
            { // scope: welvanix.core.software.sqlserver.configuration
                ConfigurationMssqlErrorRemotingException,
                new Dictionary<string, string>
                {
                    { "en-US", "The service for the storage connection is not available." },
                    { "en-GB", "The service for the storage connection is not available." },
                    { "de-DE", "Der Dienst für die Datenbankanbindung ist nicht erreichbar." }
                }
            },
            { // scope: welvanix.core.software.sqlserver.configuration
                ConfigurationMssqlErrorConfigurationInvalid,
                new Dictionary<string, string>
                {
                    { "en-US", "The configuration for the MS-SQL connection is invalid." },
                    { "en-GB", "The configuration for the MS-SQL connection is invalid." },
                    { "de-DE", "Die Konfiguration für die Verbindung zum SQL-Server ist invalid." }
                }
            },
            { // scope: welvanix.core.software.license.configuration
                ConfigurationLicenseLicenseFileLabel,
                new Dictionary<string, string>
                {
                    { "en-US", "License file" },
                    { "en-GB", "License file" },
                    { "de-DE", "Lizenzdatei" }
                }
            },
            { // scope: welvanix.core.software.license.configuration
                ConfigurationLicenseLicenseFileDescription,
                new Dictionary<string, string>
                {
                    { "en-US", "Path to the license file" },
                    { "en-GB", "Path to the license file" },
                    { "de-DE", "Pfad zur Lizenzdatei" }
                }
            },
            { // scope: welvanix.core.software.license.configuration
                ConfigurationLicenseLicenseFileErrorNotSpecified,
                new Dictionary<string, string>
                {
                    { "en-US", "No license file specified." },
                    { "en-GB", "No license file specified." },
                    { "de-DE", "Es wurde keine Lizenzdatei angegeben." }
                }
            },
            { // scope: welvanix.core.software.license.configuration
                ConfigurationLicenseLicenseFileErrorWrongFormat,
                new Dictionary<string, string>
                {
                    { "en-US", "The path to the license file is invalid." },
                    { "en-GB", "The path to the license file is invalid." },
                    { "de-DE", "Der Pfad zur Lizenzdatei ist ungültig." }
                }
            },
            { // scope: welvanix.core.software.license.configuration
                ConfigurationLicenseLicenseFileErrorFileNotFound,
                new Dictionary<string, string>
                {
                    { "en-US", "The specified license file does not exist." },
                    { "en-GB", "The specified license file does not exist." },
                    { "de-DE", "Die angegebene Lizenzdatei ist nicht vorhanden." }
                }
            },
            { // scope: welvanix.core.software.license.configuration
                ConfigurationLicenseErrorNotLicensed,
                new Dictionary<string, string>
                {
                    { "en-US", "Not licensed" },
                    { "en-GB", "Not licensed" },
                    { "de-DE", "Nicht lizenziert" }
                }
            },
            { // scope: welvanix.core.software.license.configuration
                ConfigurationLicenseErrorLicenseExpired,
                new Dictionary<string, string>
                {
                    { "en-US", "License expired" },
                    { "en-GB", "License expired" },
                    { "de-DE", "Lizenz abgelaufen" }
                }
            },
            { // scope: welvanix.core.software.license.configuration
                ConfigurationLicenseSummaryEdition,
                new Dictionary<string, string>
                {
                    { "en-US", "Edition" },
                    { "en-GB", "Edition" },
                    { "de-DE", "Edition" }
                }
            },
            { // scope: welvanix.core.software.license.configuration
                ConfigurationLicenseSummaryIssued,
                new Dictionary<string, string>
                {
                    { "en-US", "Issued" },
                    { "en-GB", "Issued" },
                    { "de-DE", "Ausgestellt" }
                }
            },                                                
            { // scope: welvanix.core.software.license.configuration
            ConfigurationLicenseSummaryLicensePeriod,
                new Dictionary<string, string>
                {
                    { "en-US", "License period" },
                    { "en-GB", "License period" },
                    { "de-DE", "Lizenzzeitraum" }
                }
            },                                                
            { // scope: welvanix.core.software.license.configuration
            ConfigurationLicenseSummaryMaintenance,
                new Dictionary<string, string>
                {
                    { "en-US", "Maintenance" },
                    { "en-GB", "Maintenance" },
                    { "de-DE", "Maintenance" }
                }
            },                                                
            { // scope: welvanix.core.software.windows.features.configuration
                ConfigurationWindowsFeaturesInstallLabel,
                new Dictionary<string, string>
                {
                    { "en-US", "All required Windows features active?" },
                    { "en-GB", "All required Windows features active?" },
                    { "de-DE", "Alle erforderlichen Windows-Features aktiv?" }
                }
            },                                                
            { // scope: welvanix.core.software.windows.features.configuration
                ConfigurationWindowsFeaturesInstallDescription,
                new Dictionary<string, string>
                {
                    { "en-US", "Determines whether all Windows features required by CARO-Suite are installed. Type 'true' to trigger " +
                               "installation of missing features." },
                    { "en-GB", "Determines whether all Windows features required by CARO-Suite are installed. Type 'true' to trigger " +
                               "installation of missing features." },
                    { "de-DE", "Bestimmt, ob alle von der CARO-Suite benötigten Windows-Funktionen installiert sind. Geben Sie 'true' ein, " +
                               "um die Installation der fehlenden Funktionen anzustoßen." }
                }
            },                                                
            { // scope: welvanix.core.software.windows.features.configuration
                ConfigurationWindowsFeaturesInstallErrorRestartRequiredFormat,
                new Dictionary<string, string>
                {
                    { "en-US", "Following features require a restart to be enabled: {0}" },
                    { "en-GB", "Following features require a restart to be enabled: {0}" },
                    { "de-DE", "Folgende Features sind erst nach einem Neustart aktiv: {0}" }
                }
            },                                                
            { // scope: welvanix.core.software.windows.features.configuration
                ConfigurationWindowsFeaturesInstallErrorMissingFeaturesFormat,
                new Dictionary<string, string>
                {
                    { "en-US", "Following features are missing: {0}" },
                    { "en-GB", "Following features are missing: {0}" },
                    { "de-DE", "Folgende Features fehlen: {0}" }
                }
            },                                                
            { // scope: welvanix.core.software.windows.features.configuration
                ConfigurationWindowsFeaturesSummaryEnabledFeatures,
                new Dictionary<string, string>
                {
                    { "en-US", "Already enabled" },
                    { "en-GB", "Already enabled" },
                    { "de-DE", "Bereits aktiviert" }
                }
            },                                                
            { // scope: welvanix.core.software.windows.features.configuration
                ConfigurationWindowsFeaturesSummaryEnabledAfterRestart,
                new Dictionary<string, string>
                {
                    { "en-US", "Windows Features enabled after restart" },
                    { "en-GB", "Windows Features enabled after restart" },
                    { "de-DE", "Nach Neustart aktivierte Features" }
                }
            },                                                
            { // scope: welvanix.core.software.windows.features.configuration
                ConfigurationWindowsFeaturesSummaryMissingFeatures,
                new Dictionary<string, string>
                {
                    { "en-US", "Missing" },
                    { "en-GB", "Missing" },
                    { "de-DE", "Nicht aktiviert" }
                }
            },            
            { // scope: welvanix.core.software.iis.configuration
                ConfigurationIisPortLabel,
                new Dictionary<string, string>
                {
                    { "en-US", "IIS port" },
                    { "en-GB", "IIS port" },
                    { "de-DE", "IIS-Port" }
                }
            },                                                
            { // scope: welvanix.core.software.iis.configuration
                ConfigurationIisPortDescription,
                new Dictionary<string, string>
                {
                    { "en-US", "Binding port for CARO-Suite website." },
                    { "en-GB", "Binding port for CARO-Suite website." },
                    { "de-DE", "Port für CARO-Suite Website." }
                }
            },                                                
            { // scope: welvanix.core.software.iis.configuration
                ConfigurationIisCertificateLabel,
                new Dictionary<string, string>
                {
                    { "en-US", "IIS certificate" },
                    { "en-GB", "IIS certificate" },
                    { "de-DE", "IIS-Zertifikat" }
                }
            },                                                
            { // scope: welvanix.core.software.iis.configuration
                ConfigurationIisCertificateDescriptionFormat,
                new Dictionary<string, string>
                {
                    { "en-US", "Certificate for port binding. Please enter a thumbprint from the list below, type 'new' to create a new " +
                               "self-signed certificate or 'auto' to automatically create a new or reuse an existing one. {0}" },
                    { "en-GB", "Certificate for port binding. Please enter a thumbprint from the list below, type 'new' to create a new " +
                               "self-signed certificate or 'auto' to automatically create a new or reuse an existing one. {0}" },
                    { "de-DE", "Zertifikat für die Portbindung. Bitte geben Sie einen Fingerabdruck aus der Liste ein. Geben Sie \"new\" ein, " +
                               "um ein neues self-signed Zertifikat zu erstellen, oder \"auto\", um automatisch ein neues zu erstellen oder " +
                               "ein bestehendes wiederzuverwenden. {0}" }
                }
            },                                                
            { // scope: welvanix.core.software.iis.configuration
                ConfigurationIisInstallLabel,
                new Dictionary<string, string>
                {
                    { "en-US", "IIS integration for CARO-Suite client applied?" },
                    { "en-GB", "IIS integration for CARO-Suite client applied?" },
                    { "de-DE", "IIS-Integration für CARO-Suite Client angewandt?" }
                }
            },                                                
            { // scope: welvanix.core.software.iis.configuration
                ConfigurationIisInstallDescription,
                new Dictionary<string, string>
                {
                    { "en-US", "Determines whether the IIS integration for the web client is present and active. Type 'true' to trigger " +
                               "(or re-apply) iis integration." },
                    { "en-GB", "Determines whether the IIS integration for the web client is present and active. Type 'true' to trigger " +
                               "(or re-apply) iis integration." },
                    { "de-DE", "Bestimmt, ob die IIS-Integration für den Web-Client besteht und aktiv ist. Geben Sie 'true' ein, um die " +
                               "IIS-Integration anzustoßen bzw. zu aktualisieren." }
                }
            },                                                
            { // scope: welvanix.core.software.iis.configuration
                ConfigurationIisPortErrorWrongType,
                new Dictionary<string, string>
                {
                    { "en-US", "The port must be a number between 1 and 65535." },
                    { "en-GB", "The port must be a number between 1 and 65535." },
                    { "de-DE", "Der Port muss eine Zahl zwischen 1 und 65535 sein." }
                }
            },                                                
            { // scope: welvanix.core.software.iis.configuration
                ConfigurationIisPortErrorOutOfRange,
                new Dictionary<string, string>
                {
                    { "en-US", "The port is out of range (1..65535)." },
                    { "en-GB", "The port is out of range (1..65535)." },
                    { "de-DE", "Der Port ist außerhalb des gültigen Bereichs (1..65535)." }
                }
            },                                                
            { // scope: welvanix.core.software.iis.configuration
                ConfigurationIisCertificateErrorNoValue,
                new Dictionary<string, string>
                {
                    { "en-US", "A certificate (either a thumbprint or an option) must me set." },
                    { "en-GB", "A certificate (either a thumbprint or an option) must me set." },
                    { "de-DE", "Ein Zertifikat (entweder ein Thumbprint oder eine Option) muss angegeben werden." }
                }
            },
            { // scope: welvanix.core.software.iis.configuration
                ConfigurationIisInstallSummaryLabel,
                new Dictionary<string, string>
                {
                    { "en-US", "IIS integration state of CARO-Suite website" },
                    { "en-GB", "IIS integration state of CARO-Suite website" },
                    { "de-DE", "IIS-Integrationsstatus der CARO-Suite Website" }
                }
            },
            { // scope: welvanix.core.software.iis.configuration
                ConfigurationIisInstallSummaryOk,
                new Dictionary<string, string>
                {
                    { "en-US", "Installed and operational" },
                    { "en-GB", "Installed and operational" },
                    { "de-DE", "Installiert und betriebsbereit" }
                }
            },
            { // scope: welvanix.core.software.iis.configuration
                ConfigurationIisInstallSummaryFail,
                new Dictionary<string, string>
                {
                    { "en-US", "Not fully operational" },
                    { "en-GB", "Not fully operational" },
                    { "de-DE", "Nicht vollständig betriebsbereit" }
                }
            },                                                
            {
                ConfigurationUserManagementAdminGroupNameLabel,
                new Dictionary<string, string>
                {
                    { "en-US", "CARO Administrators Group" },
                    { "en-GB", "CARO Administrators Group" },
                    { "de-DE", "CARO Administratoren Grupppe" }
                }
            },
            {
                ConfigurationUserManagementAdminGroupNameDescription,
                new Dictionary<string, string>
                {
                    { "en-US", "The name of the local or domain group for the CARO administrators."},
                    { "en-GB", "The name of the local or domain group for the CARO administrators."},
                    { "de-DE", "Der Name der lokalen Gruppe oder Domänen-Gruppe für die CARO-Administratoren."}
                }
            },
            {
                ConfigurationUserManagementAdminGroupNameErrorNoLocalMemberOfDomainGroup,
                new Dictionary<string, string>
                {
                    { "en-US", "The local account {0} can not be member of the domain group {1}."},
                    { "en-GB", "The local account {0} can not be member of the domain group {1}."},
                    { "de-DE", "Das lokale Konto {0} kann nicht Mitglied der Domänengruppe {1} sein."}
                }
            },
            {
                ConfigurationUserManagementAdminGroupNameErrorNoAdminGroupConfigured,
                new Dictionary<string, string>
                {
                    { "en-US", "No group for CARO admistrators configured."},
                    { "en-GB", "No group for CARO admistrators configured."},
                    { "de-DE", "Keine Gruppe für CARO Admistratoren konfiguriert."}
                }
            },
            {
                ConfigurationUserManagementAdminGroupNameErrorNoAdminGroupExist,
                new Dictionary<string, string>
                {
                    { "en-US", "The CARO admistrators group {0} does not exist."},
                    { "en-GB", "The CARO admistrators group {0} does not exist."},
                    { "de-DE", "Die CARO Admistratoren Gruppe {0} existiert nicht."}
                }
            },
            {
                ConfigurationUserManagementAdminGroupNameSummaryLocal,
                new Dictionary<string, string>
                {
                    { "en-US", "All members of the local group {0} have full access to CARO."},
                    { "en-GB", "All members of the local group {0} have full access to CARO."},
                    { "de-DE", "Alle Mitglieder der Gruppe {0} haben Vollzugriff auf CARO."}
                }
            },
            {
                ConfigurationUserManagementAdminGroupNameSummaryDomain,
                new Dictionary<string, string>
                {
                    { "en-US", "All members of the domain group {0} have full access to CARO."},
                    { "en-GB", "All members of the domain group {0} have full access to CARO."},
                    { "de-DE", "Alle Mitglieder der Domänen-Gruppe {0} haben Vollzugriff auf CARO."}
                }
            },
            {
                ConfigurationUserManagementAdminUserNameLabel,
                new Dictionary<string, string>
                {
                    { "en-US", "CARO Administrator" },
                    { "en-GB", "CARO Administrator" },
                    { "de-DE", "CARO Administrator" }
                }
            },
            {
                ConfigurationUserManagementAdminUserNameDescription,
                new Dictionary<string, string>
                {
                    { "en-US", "The name of the local or domain CARO administrator user."},
                    { "en-GB", "The name of the local or domain CARO administrator user."},
                    { "de-DE", "Der Name des lokalen oder Domänen-Benutzers für den CARO-Administrator."}
                }
            },
            {
                ConfigurationUserManagementAdminUserNameErrorNoAdminUserConfigured,
                new Dictionary<string, string>
                {
                    { "en-US", "No CARO admistrator account configured."},
                    { "en-GB", "No CARO admistrator account configured."},
                    { "de-DE", "Kein CARO Admistrator Konto konfiguriert."}
                }
            },
            {
                ConfigurationUserManagementAdminUserNameErrorNoAdminUserExist,
                new Dictionary<string, string>
                {
                    { "en-US", "The CARO admistrator account {0} does not exist."},
                    { "en-GB", "The CARO admistrator account {0} does not exist."},
                    { "de-DE", "Das CARO Admistrator Konto {0} existiert nicht."}
                }
            },
            {
                ConfigurationUserManagementAdminUserNameSummary,
                new Dictionary<string, string>
                {
                    { "en-US", "The account {0} is member of the CARO administrator group {1} and has full access to CARO."},
                    { "en-GB", "The account {0} is member of the CARO administrator group {1} and has full access to CARO."},
                    { "de-DE", "Das Konto {0} ist Mitglied der CARO Administratoren Gruppe {1} und hat Vollzugriff auf CARO."}
                }
            }
        };
        
        #endregion Object members to support the resource management functionality 
    }
}
