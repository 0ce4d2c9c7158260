/*
 * Bit masks for tenant permissions, grouped by hex digit: connect, exchange, queue, subscribe,
 * publish and user rights. Masks combine by OR, and a right is present when AND with its mask is
 * nonzero.
 */
namespace welvanix.core.framework.constants.netMQ
{
    public static class TenantAccessMasks
    {
        /// <summary>
        /// Zero: AND with it is always 0, so it cannot be tested like the other masks.
        /// </summary>
        public const int NoAccess = 0x00000000;

        public const int Connect = 0x00000001;

        public const int CreateExchange = 0x00000010;
        public const int DeleteExchange = 0x00000020;

        public const int CreateQueue = 0x00000100;
        public const int DeleteQueue = 0x00000200;
        public const int BindQueue = 0x00000400;
        public const int UnbindQueue = 0x00000800;

        public const int Subscribe = 0x00001000;

        public const int Publish = 0x00002000;

        public const int AddUser = 0x00010000;
        public const int ChangeUser = 0x00020000;
        public const int DeleteUser = 0x00040000;

        /// <summary>
        /// 0x7FFFFFFF is int.MaxValue and sets all 31 non-sign bits, so it contains every mask
        /// above.
        /// </summary>
        public const int AdministrateTenant = 0x7FFFFFFF;
    }
}
