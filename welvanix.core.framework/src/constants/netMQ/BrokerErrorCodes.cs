/*
 * Defines the integer result codes a broker operation reports and a table that turns each code
 * back into its constant name. The codes fall in groups: 0 to 5, 10 to 14, 20, and 30 to 34.
 */
using System.Collections.Generic;

namespace welvanix.core.framework.constants.netMQ
{
	public static class BrokerErrorCodes
	{
		public const int Success = 0;

		public const int UserOrPasswordWrong = 1;

		public const int AccessDenied = 2;

		public const int UserNameStillExist = 3;

		public const int UserIdInvalid = 4;

		public const int CanNotRemoveLastTenantAdmin = 5;

		public const int NotConnected = 10;

		public const int Timeout = 11;

		public const int ExchangeOrQueueDoesNotExist = 12;

		public const int TenantNotExist = 13;

		public const int TenantStillExist = 14;

		public const int ExchangeNotExist = 20;

		public const int QueueNotExist = 30;

		public const int NoQueueBound = 31;

		public const int QueueAlreadyBound = 32;

		public const int QueueNotBound = 33;

		public const int QueueAlreadySubscribed = 34;

		/// <summary>
		/// Each code is listed once. The collection initializer calls Add, so two constants with
		/// the same value would throw while the class initializes. Looking up a code that is not in
		/// the table with the indexer throws KeyNotFoundException, so use TryGetValue for codes
		/// that may be unknown.
		/// </summary>
		public static readonly Dictionary<int, string> Names = new Dictionary<int, string>
		{
			{ Success, nameof(Success) },
			{ UserOrPasswordWrong, nameof(UserOrPasswordWrong) },
			{ AccessDenied, nameof(AccessDenied) },
			{ UserNameStillExist, nameof(UserNameStillExist) },
			{ UserIdInvalid, nameof(UserIdInvalid) },
			{ CanNotRemoveLastTenantAdmin, nameof(CanNotRemoveLastTenantAdmin) },

			{ NotConnected, nameof(NotConnected) },
			{ Timeout, nameof(Timeout) },

			{ ExchangeOrQueueDoesNotExist, nameof(ExchangeOrQueueDoesNotExist) },
			{ TenantNotExist, nameof(TenantNotExist) },
			{ TenantStillExist, nameof(TenantStillExist) },

			{ ExchangeNotExist, nameof(ExchangeNotExist) },

			{ QueueNotExist, nameof(QueueNotExist) },
			{ NoQueueBound, nameof(NoQueueBound) },
			{ QueueAlreadyBound, nameof(QueueAlreadyBound) },
			{ QueueNotBound, nameof(QueueNotBound) },
			{ QueueAlreadySubscribed, nameof(QueueAlreadySubscribed) }
		};
	}
}
