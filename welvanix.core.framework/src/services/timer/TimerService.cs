/*
 * Runs registered handlers from a one-second tick that Activate subscribes to and Deactivate
 * removes. Event handlers run on every tick that crosses their second, minute, hour or day
 * boundary. Time-elapsed handlers run once, on the first tick at or after their UTC time, and are
 * then dropped. Each tick collects the due handlers under the two dictionary locks, then runs them
 * after releasing the locks, either queued to the thread pool or inline with exceptions logged.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.constants.timer;
using welvanix.core.framework.interfaces.threads;
using welvanix.core.framework.interfaces.timer;
using welvanix.core.framework.services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace welvanix.core.framework.services.timer;

public sealed class TimerService : Service, ITimer
{
    /// <summary>
    /// Set once by the constructor: true queues each handler to the thread pool, false runs it on
    /// the tick callback's own thread.
    /// </summary>
    private readonly bool   asyncHandlerExecution;
    private int intervalElapsedHandlerId;

    [InjectedService(RunLevel.Activate)]
    private IThreadPool      threadPool;

    [InjectedService(RunLevel.Activate)]
    private IIntervalElapsed intervalElapsed;

    private readonly Dictionary<DateTime,List<Action<DateTime>>> timerElapsedHandlers = new Dictionary<DateTime, List<Action<DateTime>>>();
    private readonly Dictionary<TimerEvent,List<Action<DateTime>>> timerEventHandlers   = new Dictionary<TimerEvent, List<Action<DateTime>>>();

    /// <summary>
    /// Earliest registered elapsed time, or MaxValue when there is none; it lets most ticks skip
    /// scanning the dictionary.
    /// </summary>
    private DateTime nextElapsedTime = DateTime.MaxValue;

    public TimerService(Boolean asyncHandlerExecution = true)
    {
        this.asyncHandlerExecution = asyncHandlerExecution;
    }

    public void RegisterTimerEventHandler(TimerEvent timerEvent,Action<DateTime> timerEventHandler)
    {
        lock (this.timerEventHandlers)
        {
            // Duplicates are not checked, so a handler registered twice runs twice per event.
            if (!this.timerEventHandlers.TryGetValue(timerEvent, out List<Action<DateTime>> actions)) { actions = new List<Action<DateTime>>(); this.timerEventHandlers.Add(timerEvent, actions); }
            actions.Add(timerEventHandler);
        }
    }
    public void UnregisterTimerEventHandler(TimerEvent timerEvent, Action<DateTime> timerEventHandler)
    {
        lock (this.timerEventHandlers)
        {
            // List.Remove drops one matching delegate, and the key goes only when its list is
            // empty, so a stored list is never empty.
            if (this.timerEventHandlers.TryGetValue(timerEvent, out List<Action<DateTime>> actions) && actions.Remove(timerEventHandler) && (actions.Count == 0))
            {
                this.timerEventHandlers.Remove(timerEvent);
            }
        }
    }
    public void RegisterTimeElapsedHandler(DateTime utcTime,Action<DateTime> timeElapsedHandler)
    {
        lock (this.timerElapsedHandlers)
        {
            if (!this.timerElapsedHandlers.TryGetValue(utcTime, out List<Action<DateTime>> actions)) 
            {
                actions = new List<Action<DateTime>>();
                this.timerElapsedHandlers.Add(utcTime, actions);
                // The minimum only changes when a new key is added. A time already past fires on
                // the next tick: one registered for 10:00:00 at 10:00:05 satisfies nextElapsedTime
                // <= now at once.
                nextElapsedTime = (timerElapsedHandlers.Count > 0) ? timerElapsedHandlers.Keys.Min() : DateTime.MaxValue;
            }
            actions.Add(timeElapsedHandler);
        }
    }
    public void UnregisterTimeElapsedHandler(DateTime utcTime, Action<DateTime> timeElapsedHandler)
    {
        lock (this.timerElapsedHandlers)
        {
            if ( this.timerElapsedHandlers.TryGetValue(utcTime, out List<Action<DateTime>> actions) && actions.Remove(timeElapsedHandler) && (actions.Count == 0))
            {
                this.timerElapsedHandlers.Remove(utcTime);
                nextElapsedTime = (timerElapsedHandlers.Count > 0) ? timerElapsedHandlers.Keys.Min() : DateTime.MaxValue;
            }
        }
    }

    protected override void Activate()
    {
		base.Activate();
        // A one-second interval lets secondChanged see each minute boundary.
        intervalElapsedHandlerId = intervalElapsed.RegisterIntervalElapsedHandler(1, this.secondChanged);
    }
    protected override void Deactivate()
	{
        intervalElapsed.UnregisterIntervalElapsedHandler(intervalElapsedHandlerId);
		base.Deactivate();
	}

    private void secondChanged(DateTime lastIntervalTime, DateTime now)
    {
        // Actions gathered here run after both locks are released, so a slow handler does not
        // block registration.
        List<Action<DateTime>> actions = new List<Action<DateTime>>();
        // The first tick has no last interval time (MinValue); it crosses no boundary.
        if (lastIntervalTime == DateTime.MinValue) lastIntervalTime = now;
          
        lock (this.timerEventHandlers)
        {
            if(this.timerEventHandlers.TryGetValue(TimerEvent.SecondChanged, out List<Action<DateTime>> allActions))  { actions.AddRange(allActions); }
            // Checks compare now against the last interval time, so crossing midnight fires second,
            // minute, hour and day handlers in that order.
            if((now.Ticks / TimeSpan.TicksPerMinute != lastIntervalTime.Ticks / TimeSpan.TicksPerMinute) && ( this.timerEventHandlers.TryGetValue(TimerEvent.MinuteChanged, out  allActions)))  { actions.AddRange(allActions); }
            // Integer division by ticks per unit compares whole minutes or hours: from 10:59:59 to
            // 11:00:00 both quotients change, so minute and hour handlers both fire.
            if((now.Ticks / TimeSpan.TicksPerHour != lastIntervalTime.Ticks / TimeSpan.TicksPerHour) && (this.timerEventHandlers.TryGetValue(TimerEvent.HourChanged, out allActions))) { actions.AddRange(allActions); }
            if((now.Date != lastIntervalTime.Date) && (this.timerEventHandlers.TryGetValue(TimerEvent.DayChanged, out allActions))) { actions.AddRange(allActions); }
        }

        lock (this.timerElapsedHandlers)
        {
            if (nextElapsedTime <= now)
            {
                // ToArray copies the pairs so keys can be removed while iterating; every key at or
                // before now fires, including several that passed between ticks.
                foreach ( KeyValuePair<DateTime,List<Action<DateTime>>> t in timerElapsedHandlers.ToArray())
                {
                  if(t.Key <= now) 
                  { 
                      actions.AddRange(t.Value);
                      this.timerElapsedHandlers.Remove(t.Key); 
                  }
                }

                nextElapsedTime = (timerElapsedHandlers.Count > 0) ? timerElapsedHandlers.Keys.Min() : DateTime.MaxValue;
            }
            
        }

        foreach(Action<DateTime> currentAction in actions)
        {
            if(this.asyncHandlerExecution)
            {
                // Each queued item captures now; exceptions from these handlers are not caught
                // here.
                threadPool.QueueUserWorkItem((object data) => { currentAction(now); }, null);
            }
            else
            {
                try
                {
                    currentAction(now);
                }
                catch(Exception e)
                {
                  LogError(e.ToString());
                }
            }
        }
    }
}
