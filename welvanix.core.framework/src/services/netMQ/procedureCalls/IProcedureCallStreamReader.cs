/*
 * Reads procedure calls from a named stream. The WaitHandle passed to ReadProcedureCall lets the
 * caller signal cancellation.
 */
using System;
using System.Threading;

namespace welvanix.core.framework.services.netMQ.procedureCalls
{
	public interface IProcedureCallStreamReader<TProcedureId> : IDisposable
	{
		#region properties
		string StreamName { get; }
		#endregion

		#region methods
		void Close();
		ProcedureCallData<TProcedureId> ReadProcedureCall(WaitHandle cancel);
		#endregion
	}
}
