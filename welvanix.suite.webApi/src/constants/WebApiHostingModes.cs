/*
 * Lists the ways the Web API can be hosted; Undefined is the zero default.
 */
namespace welvanix.suite.webApi.constants
{
  public enum WebApiHostingModes
  {
    Undefined,
    InternetInformationService,
    OwinSelfHost
  }
}
