/*
 * Persistence scopes as uint values from 1. default(PersistanceType) is 0, which no member names.
 */
namespace welvanix.core.framework.services.security.credentials.windows
{
	internal enum PersistanceType : uint
	{
		Session = 1,
		LocalComputer = 2,
		Enterprise = 3,
	}
}
