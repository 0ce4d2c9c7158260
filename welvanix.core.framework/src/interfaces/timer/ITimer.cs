/*
 * Registers handlers for TimerEvent values or for a given UTC time, each receiving a DateTime.
 * Unregistration takes the same event or time together with the same handler delegate.
 */
using welvanix.core.framework.constants.timer;
using welvanix.core.framework.interfaces.services;
using System;

namespace welvanix.core.framework.interfaces.timer
{
   public interface ITimer : IFeature
   {
      void RegisterTimerEventHandler(TimerEvent timerEvent, Action<DateTime> timerEventHandler);
      void UnregisterTimerEventHandler(TimerEvent timerEvent, Action<DateTime> timerEventHandler);

      void RegisterTimeElapsedHandler(DateTime utcTime, Action<DateTime> timeElapsedHandler);
      void UnregisterTimeElapsedHandler(DateTime utcTime, Action<DateTime> timeElapsedHandler);
   }
}
