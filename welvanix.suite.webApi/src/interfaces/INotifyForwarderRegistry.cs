using welvanix.core.framework.interfaces.services;

namespace welvanix.suite.webApi.interfaces
{
  /// <summary>
  /// A service feature that collects notify forwarders and hands them back as an array.
  /// </summary>
  public interface INotifyForwarderRegistry : IFeature
  {
    void RegisterNotifyForwarder(INotifyForwarder notifyForwarder);

    INotifyForwarder[] GetNotifyForwarders();
  }
}
