using Microsoft.AspNet.SignalR;
using welvanix.core.framework.interfaces.communication;

namespace welvanix.suite.webApi.interfaces
{
  /// <summary>
  /// Connects a notification to a SignalR hub through RegisterNotifyHandler, which returns a long.
  /// </summary>
  public interface INotifyForwarder
  {
    long RegisterNotifyHandler(INotification notification, Hub hub);
  }
}
