using welvanix.core.framework.interfaces.services;

namespace welvanix.suite.webApi.interfaces
{
  /// <summary>
  /// A service feature whose StartCall returns an int that EndCall takes back.
  /// </summary>
  public interface IWebApiCalls : IFeature
  {
    int StartCall();

    void EndCall(int callId);
  }
}
