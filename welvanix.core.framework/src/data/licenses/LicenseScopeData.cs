/*
 * Pairs a license scope name with a value of any type.
 */
namespace welvanix.core.framework.data.licenses
{
	public sealed class LicenseScopeData
	{
		public string Name { get; set; }

		public object Value { get; set; }
	}
}
