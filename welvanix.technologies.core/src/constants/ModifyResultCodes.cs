/*
 * Numeric results of a modification, with the failure codes sorted into fatal, error and warning
 * groups and mapped to localized messages. The message table is built once, at type
 * initialization.
 */
using System.Collections.Generic;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.extensions;
using welvanix.technologies.core.services.localization;

namespace welvanix.technologies.core.constants
{
    public static class ModifyResultCodes
    {
        public const int Success = 0;
        public const int UserNameOrPasswordIncorrect = 1;
        public const int AccessDenied = 2;
        public const int UriNotFound = 3;
        /// <summary>
        /// EndpointNotReachable has no entry of its own in ResultCodeMessages, so the
        /// Int32.MaxValue entry covers it.
        /// </summary>
        public const int EndpointNotReachable = 4;
        public const int FailedExecutingModifyScript = 200;

        /// <summary>Codes that fail the whole modification task.</summary>
        public static readonly int[] FatalErrorCodes = { UserNameOrPasswordIncorrect, EndpointNotReachable };
        /// <summary>
        /// The three groups share no code, and Success is in none of them.
        /// </summary>
        public static readonly int[] ErrorCodes = { AccessDenied, FailedExecutingModifyScript };
        public static readonly int[] WarningCodes = { UriNotFound };

        /// <summary>Int32.MaxValue holds the message of every code without its own.</summary>
        public static readonly Dictionary<int, LanguageStringData> ResultCodeMessages = new Dictionary<int, LanguageStringData>
        {
            [Success] = TechnologyLanguageStringResourceService.TechnologyModifyResultCodeSuccess.ToLanguageString(),
            [UserNameOrPasswordIncorrect] = TechnologyLanguageStringResourceService.TechnologyModifyResultCodeUserNameOrPasswordIncorrect.ToLanguageString(),
            [AccessDenied] = TechnologyLanguageStringResourceService.TechnologyModifyResultCodeAccessDenied.ToLanguageString(),
            [UriNotFound] = TechnologyLanguageStringResourceService.TechnologyModifyResultCodeUriNotFound.ToLanguageString(),
            [FailedExecutingModifyScript] = TechnologyLanguageStringResourceService.TechnologyModifyResultCodeScriptExecutionError.ToLanguageString(),
            [int.MaxValue] = TechnologyLanguageStringResourceService.TechnologyModifyResultCodeUnspecificError.ToLanguageString(),
        };
    }
}
