/*
 * Names a shared singleton by a fixed string for the service instance.
 */
namespace welvanix.core.framework.constants
{
  public static class WellKnownSingletons
  {
    public const string ServiceInstance = "welvanix.serviceInstance";
  }
}
