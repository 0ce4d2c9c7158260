using System;
using System.Collections.Generic;
using System.Threading;


namespace welvanix.core.framework.services.netMQ.procedureCalls
{


/// <summary>
/// Manager providing functionality to send and receive remote procedure calls.
/// </summary>
/// <typeparam name="TProcedureId">Identifier of remote procedure.</typeparam>
public abstract class ProcedureCallManager<TProcedureId>
    : IDisposable
{
//###############################################################################################################

    /// <summary>
    ///     Initialize the RPC manager.
    /// </summary>
    /// <param name="procedureCallStreamReader">Used to read procedure calls received from the other side.</param>
    /// <param name="procedureCallStreamWriter">Used to write procedure calls to the other side.</param>
    /// <param name="registeredProcedures">Dictionary of locally supported procedures.</param>
    protected ProcedureCallManager(IProcedureCallStreamReader<TProcedureId> procedureCallStreamReader, IProcedureCallStreamWriter<TProcedureId> procedureCallStreamWriter, Dictionary<TProcedureId, Action<object[]>> registeredProcedures, Action onReadFailed = null, Action onWriteFailed = null, Func<Action, string, Thread> threadCreator = null, Action<string> logDiagnostic = null)
    {
    this.procedureCallStreamReader = procedureCallStreamReader;
    this.procedureCallStreamWriter = procedureCallStreamWriter;
    this.registeredProcedures = registeredProcedures;
    this.onReadFailed = onReadFailed;
    this.onWriteFailed = onWriteFailed;
    this.logDiagnostic = logDiagnostic;

        this.readThread = (threadCreator ?? ((action, name) => new Thread(() => action()))).Invoke(this.readProcedureCalls, "netMQ RPC-Manager (" + procedureCallStreamReader.StreamName + "  -->  " + procedureCallStreamWriter.StreamName + ")");
        this.readThread.IsBackground = true;
    }


    /// <summary>
    ///     Start reading procedure calls.
    /// </summary>
    protected void StartReading()
    {
        this.readThread.Start();
    }


    //###############################################################################################################

    /// <summary>
    ///     Raise an error notification.
    /// </summary>
    protected abstract void Error(string errorMessage);


    /// <summary>
    ///     Execute the remote procedure that is described by the locally registered procedure and a collection of parameter values.
    /// </summary>
    protected abstract void ExecuteRpc(Action<object[]> registeredProcedure, object[] parameterValues);


    /// <summary>
    /// Start a RPC for the remote procedure described by given procedure ID and parameter values.
    /// </summary>
    /// <param name="procedureId">ID of procedure.</param>
    /// <param name="parameterValues">Array of parameters for the remote procedure.</param>
    public void StartRpc(TProcedureId procedureId, params object[] parameterValues)
    {
        try
        {
            this.procedureCallStreamWriter.WriteProcedureCall(new ProcedureCallData<TProcedureId>
            {
            ProcedureId = procedureId,
            Params = parameterValues
            });
        }
        catch
        {
            this.logDiagnostic?.Invoke($@"Write failed for procedure: ProcedureId = {procedureId}, Params = {Newtonsoft.Json.JsonConvert.SerializeObject(parameterValues)}");
            this.onWriteFailed?.Invoke();
        }
    }


    //###############################################################################################################

    public void Dispose()
    {
        this.stopReading.Set();
        this.procedureCallStreamReader?.Close();
        this.procedureCallStreamWriter?.Close();
        this.procedureCallStreamReader?.Dispose();
        this.procedureCallStreamWriter?.Dispose();
    }


    //###############################################################################################################

    private void readProcedureCalls()
    {

        while (!this.stopReading.WaitOne(0))
        {
        ProcedureCallData<TProcedureId> procedureCall = null;

            try
            {
                procedureCall = this.procedureCallStreamReader.ReadProcedureCall(this.stopReading);
            }
            catch
            {
                this.logDiagnostic?.Invoke("Read failed!");
                this.onReadFailed?.Invoke();
                this.stopReading.Set();
            break;
            }

            if (procedureCall != null) 
            {
            Action<object[]> registeredProcedure;

                if (this.registeredProcedures.TryGetValue(procedureCall.ProcedureId, out registeredProcedure))
                {
                    this.ExecuteRpc(registeredProcedure, procedureCall.Params);
                }
                else
                {
                    this.Error($@"Procedure {procedureCall.ProcedureId} not registered!");
                    this.logDiagnostic?.Invoke($@"Procedure {procedureCall.ProcedureId} not registered!");
                }
            }
        }
        this.logDiagnostic?.Invoke("Reading RPCs terminated!");
    }


    //###############################################################################################################

    /// <summary>
    /// Invoked if there is a failure while receiving messages from the other side.
    /// </summary>
    protected readonly Action onReadFailed;
    /// <summary>
    /// Invoked if there is a failure while sending messages to the other side.
    /// </summary>
    protected readonly Action onWriteFailed;

    protected readonly Action<string> logDiagnostic;

    private readonly IProcedureCallStreamReader<TProcedureId> procedureCallStreamReader;
    private readonly IProcedureCallStreamWriter<TProcedureId> procedureCallStreamWriter;
    private readonly ManualResetEvent stopReading = new ManualResetEvent(false);
    private readonly Dictionary<TProcedureId, Action<object[]>> registeredProcedures;
    private readonly Thread readThread;
    //###############################################################################################################

}


}
