/*
 * Pairs a user's numeric id with a name.
 */
namespace welvanix.core.framework.data.netMQ
{
	public sealed class UserData
	{
		public int Id { get; set; }

		public string Name { get; set; }
	}
}
