namespace welvanix.suite.core.constants
{
    /// <summary>
    /// This class implements the user role definitions defined by the report project.
    /// </summary>
    public static class SuiteUserRoles
    {
        //SYSTEM CONFIGURATION

        /// <summary>
        /// Defines the system configuration consuming role
        /// </summary>
        public const string SystemConfiguration = "/configuration/systems";

        /// <summary>
        /// Defines the category configuration consuming role
        /// </summary>
        public const string CategoryConfiguration = "/configuration/categories";

        /// <summary>
        /// Defines the credential configuration consuming role
        /// </summary>
        public const string CredentialConfiguration = "/configuration/credentials";

        /// <summary>
        /// Defines the configuration data consuming role
        /// </summary>
        public const string ConfigurationData = "/configuration/data";

        /// <summary>
        /// Defines the information consuming role
        /// </summary>
        public const string Information = "/information";

        //TOOLS CONTROLERS

        /// <summary>
        /// Defines the tools configuration role
        /// </summary>
        public const string ConfigureToolExecution = "/tools/execution/configuration";

        /// <summary>
        /// Defines the start of tools role
        /// </summary>
        public const string StartToolExecution = "/tools/execution/start";

        /// <summary>
        /// Defines the cancel of tools role
        /// </summary>
        public const string CancelToolExecution = "/tools/execution/cancel";

        /// <summary>
        /// Defines the status of tools role
        /// </summary>
        public const string StatusToolExecution = "/tools/execution/status";

        /// <summary>
        /// Defines the tool analysis data role
        /// </summary>
        public const string AnalysisToolData = "/tools/data/analysis";

        /// <summary>
        /// Defines the tool scan data role
        /// </summary>
        public const string ScanToolData = "/tools/data/scan";

        /// <summary>
        /// Defines the modification configuration role
        /// </summary>
        public const string ModifyConfiguration = "/modify/configuration";

        /// <summary>
        /// Defines the modification execution role
        /// </summary>
        public const string ModifyExecution = "/modify/execution";

        //REPORTS

        /// <summary>
        /// Defines the reports generation role
        /// </summary>
        public const string ReportGeneration = "/reports/generation";

        /// <summary>
        /// Defines the reports delete role
        /// </summary>
        public const string ReportDelete = "/reports/delete";

        /// <summary>
        /// Defines the reports query own role
        /// </summary>
        public const string ReportQueryOwn = "/reports/query/own";

        /// <summary>
        /// Defines the reports query all role
        /// </summary>
        public const string ReportQueryAll = "/reports/query/all";

        /// <summary>
        /// Defines the reports read files role
        /// </summary>
        public const string ReportReadFiles = "/reports/query/files";

        //APPLICATION DOCUMENTATION
        
        /// <summary>
        /// Defines the application documentation consulting role
        /// </summary>
        public const string DocumentationRead = "/documentation/read";

        //APPLICATION STATISTICS
        /// <summary>
        /// The statistics consulting role
        /// </summary>
        public const string Statistics = "/statistics";

        //SCRIPTS
        /// <summary>
        /// Defines the scripts read role
        /// </summary>
        public const string ScriptsScriptRead = "/scripts/script/read";

        /// <summary>
        /// Defines the scripts write role
        /// </summary>
        public const string ScriptsScriptWrite = "/scripts/script/write";

        /// <summary>
        /// Defines the scripts execution report read role
        /// </summary>
        public const string ScriptsExecutionRead = "/scripts/execution/read";

        /// <summary>
        /// Defines the scripts execution report write role
        /// </summary>
        public const string ScriptsExecutionWrite = "/scripts/execution/write";

        /// <summary>
        /// Defines the scripts execution result read role
        /// </summary>
        public const string ScriptsResultRead = "/scripts/result/read";

        /// <summary>
        /// Defines the scripts execution result write role
        /// </summary>
        public const string ScriptsResultWrite = "/scripts/result/write";

        /// <summary>
        /// Defines the scripts library read role
        /// </summary>
        public const string ScriptsLibraryRead = "/scripts/library/read";

        /// <summary>
        /// Defines the scripts library write role
        /// </summary>
        public const string ScriptsLibraryWrite = "/scripts/library/write";
    }
}
