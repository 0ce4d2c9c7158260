/*
 * Top-level status snapshot holding one TenantStatusData per string key.
 */
namespace welvanix.core.framework.services.netMQ.broker.status
{
    using System.Collections.Generic;

    public sealed class BrokerStatusData
    {
        public Dictionary<string, TenantStatusData> Tenants { get; } = new Dictionary<string, TenantStatusData>();
    }
}
