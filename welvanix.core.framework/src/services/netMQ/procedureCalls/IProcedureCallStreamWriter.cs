/*
 * Writes procedure calls to a named stream, the outgoing counterpart of
 * IProcedureCallStreamReader.
 */
using System;

namespace welvanix.core.framework.services.netMQ.procedureCalls
{
	public interface IProcedureCallStreamWriter<TProcedureId> : IDisposable
	{
		#region properties
		string StreamName { get; }
		#endregion

		#region methods
		void Close();
		void WriteProcedureCall(ProcedureCallData<TProcedureId> procedureCall);
		#endregion
	}
}
