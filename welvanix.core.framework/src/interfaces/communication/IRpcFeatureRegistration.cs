/*
 * Registers an RPC feature factory under a service name and returns itself for chaining; by
 * default the feature is a local singleton but not a global one.
 */
using System;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.communication
{
    public interface IRpcFeatureRegistration : IFeature
    {
        IRpcFeatureRegistration RegisterRpcFeature(string serviceName, Func<object> rpcServiceFactory, bool isLocalSingleton = true, bool isGlobalSingleton = false);
    }
}
