/*
 * Holds the outcome of one blocking call: whoever finishes the call stores Result or Exception and
 * then sets FinishedEvent, which a waiting thread blocks on.
 */
using System;
using System.Threading;


namespace welvanix.core.framework.services.netMQ.clients
{


public sealed class AsyncMethodCall
    : IDisposable
{
//#################################################################################################

    // Result of call.
    public object Result { get; set; }
    // Exception of call.
    public Exception Exception { get; set; }

    // Signaled when finished.
    public ManualResetEvent FinishedEvent { get; } = new ManualResetEvent(false);


    /// <summary>
    /// Releases only the wait handle; Result and Exception stay readable afterwards.
    /// </summary>
    public void Dispose()
    {
        this.FinishedEvent.Dispose();
    }


//#################################################################################################

}


}
