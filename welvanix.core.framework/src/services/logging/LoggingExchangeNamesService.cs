/*
 * Supplies the fixed exchange name "logging", which BusReceivingLoggingService subscribes to for
 * incoming log entries.
 */
using welvanix.core.framework.interfaces.logging;

namespace welvanix.core.framework.services.logging
{
  public class LoggingExchangeNamesService : Service, ILoggingExchangeNames, welvanix.core.framework.interfaces.services.IFeature
  {
    public string LogEntriesExchangeNames => "logging";
  }
}
