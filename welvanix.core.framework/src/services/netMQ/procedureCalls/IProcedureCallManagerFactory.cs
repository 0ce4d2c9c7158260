/*
 * Creates a ProcedureCallManager from a reader, a writer and a table of handlers.
 */
using System;
using System.Collections.Generic;

namespace welvanix.core.framework.services.netMQ.procedureCalls
{
	public interface IProcedureCallManagerFactory<TProcedureId>
	{
		#region methods
		/// <summary>
		/// Each handler receives the call's arguments as object[]. The read-failed and write-failed
		/// callbacks are optional and default to null.
		/// </summary>
		ProcedureCallManager<TProcedureId> CreateProcedureCallManager(IProcedureCallStreamReader<TProcedureId> procedureCallStreamReader, IProcedureCallStreamWriter<TProcedureId> procedureCallStreamWriter, Dictionary<TProcedureId, Action<object[]>> registeredProcedures, Action onReadFailed = null, Action onWriteFailed = null);
		#endregion
	}
}
