/*
 * An exception that carries a numeric error code next to its message, such as code 10 when no
 * tenant is connected.
 */
using System;


namespace welvanix.core.framework.services.netMQ.clients
{


public class NetMQException
    : Exception
{
//#####################################################################
	//##################################
	public NetMQException(string message, int brokerErrorCode)
        :   base(message)
	//##################################
	{
		this.BrokerErrorCode = brokerErrorCode;
	}

	//##################################
	// Error code by the broker of the given exception.
	public int BrokerErrorCode { get; }
//#####################################################################
}


}
