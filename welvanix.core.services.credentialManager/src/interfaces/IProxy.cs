/*
 * Defines a feature whose Logger LoggerProxyService forwards to. ProxyService leaves Logger null
 * while it is not connected.
 */
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;

namespace welvanix.core.services.credentialManager.interfaces {
  [welvanix.core.framework.attributes.SuppressTracing]
  public interface IProxy : IFeature {
    ILogger Logger { get; }
  }
}
