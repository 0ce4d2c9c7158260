using System;
using System.Collections.Generic;
using System.Threading;

namespace welvanix.core.framework.services.netMQ.procedureCalls;

using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.interfaces.threads;
using threads;

/// <summary>
/// Implementation of a computer specific <see cref="ProcedureCallManager{TProcedureId}"/>.
/// </summary>
public sealed class NetMQProcedureCallManager<TProcedureId>
    : ProcedureCallManager<TProcedureId>
{
    /// <summary>
    /// Gets the thread pool in use.
    /// </summary>
    private readonly IThreadPool
        threadPool;
        
    /// <summary>
    /// Gets the logger in use.
    /// </summary>
    private readonly ILogger
        logger;

    /// <summary>
    /// Initializes data describing the current instance of type <see cref="ProcedureCallManager{TProcedureId}"/>. 
    /// </summary>
    /// <param name="procedureCallStreamReader">The stream to read procedures-calls from.</param>
    /// <param name="procedureCallStreamWriter">The stream to write procedures-calls to.</param>
    /// <param name="registeredProcedures">A mapping function to map registered procedure
    /// identifiers to the registered procedure.</param>
    /// <param name="threadPool">The thread pool to use when executing the incoming RPC calls.</param>
    /// <param name="logger">The logger to write error messages to.</param>
    /// <param name="onReadFailed">An optional callback method to call, if reading failed.</param>
    /// <param name="onWriteFailed">An optional callback method to call, if writing failed.</param>
    /// <param name="threadCreator">An optional method to create threads.</param>
    /// <param name="logDiagnostic">Method to log diagnostic messages.</param>
    public NetMQProcedureCallManager(
        IProcedureCallStreamReader<TProcedureId>
            procedureCallStreamReader,
        IProcedureCallStreamWriter<TProcedureId>
            procedureCallStreamWriter,
        Dictionary<TProcedureId, Action<object[]>>
            registeredProcedures,
        IThreadPool
            threadPool,
        ILogger logger,
        Action
            onReadFailed = null,
        Action
            onWriteFailed = null,
        Func<Action, string, Thread>
            threadCreator = null,
        Action<string>
            logDiagnostic = null)
        :
        base(
            procedureCallStreamReader,
            procedureCallStreamWriter,
            registeredProcedures,
            onReadFailed,
            onWriteFailed,
            threadCreator,
            logDiagnostic)
    {
        // Checked after the base constructor has run, so logDiagnostic is already set when the
        // failure is reported.
        if (threadPool == null)
        {
            this.logDiagnostic?.Invoke("No thread pool instance specified!");
            throw new ArgumentNullException(nameof(threadPool));
        }
        this.threadPool = threadPool;
        this.logger = logger;
            
        // Activate reader loop
        this.StartReading();
    }

    /// <summary>
    /// Called to write error messages.
    /// </summary>
    /// <param name="errorMessage">The error message.</param>
    protected override void Error(
        string errorMessage)
    {
        logger?.Error("netMQ", errorMessage);
    }

    /// <summary>
    /// Called, if an RPC-call should be executed.
    /// </summary>
    /// <param name="registeredProcedure">The procedure to execute.</param>
    /// <param name="parameterValues">The parameters to pass to the procedure.</param>
    protected override void ExecuteRpc(
        Action<object[]> registeredProcedure,
        object[] parameterValues)
    {
        try
        {
            if (threadPool == null)
            {
                this.logDiagnostic?.Invoke("No thread pool instance specified!");
                throw new ArgumentNullException(nameof(threadPool));
            }

            // The procedure runs on the pool with inter-process priority and this read loop does
            // not wait for it.
            threadPool.QueueUserWorkItem(
                registeredProcedure,
                parameterValues,
                ThreadPoolService.Priority.InterProcessCommunication);
        }
        catch (Exception exception)
        {
            // A failed dispatch signals both read and write failure so the owner tears the
            // connection down; each callback is guarded so one failing does not skip the other.
            try
            {
                onReadFailed?.Invoke();
            }
            catch
            {
            }

            try
            {
                onWriteFailed?.Invoke();
            }
            catch
            {
            }

            logDiagnostic?.Invoke(
                $"RPC-Execution failed: {exception}");
        }
    }
}
