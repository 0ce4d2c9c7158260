/*
 * Message names for health change notifications, one for the whole system and one for a single
 * micro service.
 */
namespace welvanix.core.framework.constants
{
  public static class HealthNotifyMessages
  {
    public const string SystemHealthChanged = "welvanix.systemHealth.changed";
    public const string MicroServiceHealthChanged = "welvanix.microServiceHealth.changed";
  }
}
