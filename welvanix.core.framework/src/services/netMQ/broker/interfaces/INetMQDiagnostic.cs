namespace welvanix.core.framework.services.netMQ.broker.interfaces
{
	/// <summary>
	/// Log sink the broker writes its diagnostic messages to.
	/// </summary>
	public interface INetMQDiagnostic
	{
		#region methods
		void LogError(string message);
		void LogWarning(string message);
		void LogInfo(string message);
		void LogDebug(string message);
		#endregion
	}
}
