/*
 * Configures one log output item: content id, visibility, length and alignment.
 */
namespace welvanix.core.framework.data.logging
{
	public sealed class LogItemConfigurationData
	{
		public int ContentId { get; set; }

		public bool IsVisible { get; set; }

		public int Length { get; set; }

		public int Alignment { get; set; }
	}
}
