/*
 * Registers a handler for an interval in seconds and returns an int id that unregistration takes;
 * the handler receives two DateTime values.
 */
using welvanix.core.framework.interfaces.services;
using System;

namespace welvanix.core.framework.interfaces.timer
{
   public interface IIntervalElapsed : IFeature
   {
      int RegisterIntervalElapsedHandler(int intervalSeconds, Action<DateTime, DateTime> intervalElapsedHandler);
      void UnregisterIntervalElapsedHandler(int handlerId);
   }
}
