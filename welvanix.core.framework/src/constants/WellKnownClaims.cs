namespace welvanix.core.framework.constants
{
	/// <summary>
	/// class containing details for well known claims
	/// </summary>
	public static class WellKnownClaims
	{
		/// <summary>
		/// Claim names treated as well known.
		/// </summary>
		public static readonly string[] WellKnownClaimNames = new[] { "Builtin", "NT SERVICE", "NT Virtual Machine", "Windows Manager" };
	}
}
