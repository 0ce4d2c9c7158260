using welvanix.core.framework.attributes;

namespace welvanix.core.framework.constants.netMQ
{
  /// <summary>
  /// A set of bitmasks to be used in combination with exchanges, queues or tenants.
  /// </summary>
  public static class AccessMasks
  {
    /// <summary>
    /// An identity is allowed to receive messages from a queue or exchange.
    /// </summary>
    /// <remarks>For a tenant, this is for subscribing a queue with a routing key on an exchange.</remarks>
    public const int Subscribe = 1;

    /// <summary>
    /// An identity is allowed to send messages to a queue or exchange.
    /// </summary>
    /// <remarks>For a tenant, this is for publishing to an exchange.</remarks>
    public const int Publish = 2;

    /// <summary>
    /// An identity is allowed to change the settings of a queue and its content.
    /// </summary>
    /// <remarks>For a tenant, this is allowed to create, change and delete queues.</remarks>
    public const int ManageQueue = 4;

    /// <summary>
    /// An identity is allowed to change the settings of an exchange and its content.
    /// </summary>
    /// <remarks>A tenant is allowed to create, change and delete exchanges.</remarks>
    public const int ManageExchange = 8;

    /// <summary>
    /// An identity is allowed to view/change/create/remove any of it's queues and exchanges.
    /// </summary>
    /// <remarks>For a tenant, this is allowed to view and modify access settings. It's the ADMIN right!</remarks>
    public const int AdministrateTenant = 16;

    /// <summary>
    /// An identity is allowed to view/change all broker administration.
    /// </summary>
    public const int AdministrateBroker = 32;
  }
}
