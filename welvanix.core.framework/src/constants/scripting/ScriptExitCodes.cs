/*
 * Process exit codes for script runs: 0 for success and a small positive value for each kind of
 * failure.
 */
namespace welvanix.core.framework.constants.scripting
{
    /// <summary>
    /// https://en.wikipedia.org/wiki/Exit_status
    /// </summary>
    public static class ScriptExitCodes
    {
        public const int Success = 0;

        /// <summary>
        /// Codes 1 to 6 are separate failure kinds, so any nonzero exit code is a failure.
        /// </summary>
        public const int LoginFailed = 1;
        public const int ScriptFailedWithErrors = 2;
        public const int SyntaxError = 3;
        public const int HostNotFound = 4;
        public const int ScriptEngineNotFound = 5;
        public const int ParameterNotValid = 6;
    }
}
