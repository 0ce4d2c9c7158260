/*
 * Integer identifiers for analyzer input kinds, each a distinct power of two.
 */
namespace welvanix.technologies.core.constants
{
	public class AnalyzerInputDataTypes
	{
		public const int Resources = 1;
		public const int ResourceAcls = 2;
		public const int ResourceProperties = 4;
		public const int Accounts = 32;
	}
}
