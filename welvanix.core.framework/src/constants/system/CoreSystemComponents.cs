/*
 * One bit for each core service, from bit 0 to bit 9, so any set of services fits in one int
 * combined by OR.
 */
using welvanix.core.framework.attributes;

namespace welvanix.core.framework.constants.system
{
    [PocoClass]
    public static class CoreSystemComponents
    {
        public const int CredentialManagerService = 0b0000_0001;
        public const int BrokerService = 0b0000_0010;
        public const int BaseConfigurationService = 0b0000_0100;
        public const int ControllerService = 0b0000_1000;
        public const int LoggingService = 0b0001_0000;
        public const int StorageService = 0b0010_0000;
        public const int TaskAgentService = 0b0100_0000;
        public const int TaskEngineService = 0b1000_0000;
        public const int WebApiService = 0b1_0000_0000;
        /// <summary>
        /// Bit 9 = 512; OR of all ten values gives 1023, and the next free bit would be 1024.
        /// </summary>
        public const int ClaimServicesService = 0b10_0000_0000;
    }
}
