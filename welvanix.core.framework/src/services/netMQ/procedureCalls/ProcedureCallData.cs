using Newtonsoft.Json;


namespace welvanix.core.framework.services.netMQ.procedureCalls
{


/// <summary>
/// Data of a RPC.
/// </summary>
/// <typeparam name="TProcedureId">Type of procedure identifier.</typeparam>
public sealed class ProcedureCallData<TProcedureId>
{
    /// <summary>
    /// Procedure ID.
    /// </summary>
    [JsonProperty("i")]
    public TProcedureId ProcedureId { get; set; }
    /// <summary>
    /// Params for procedure.
    /// </summary>
    [JsonProperty("p")]
    public object[] Params { get; set; }
}


}
