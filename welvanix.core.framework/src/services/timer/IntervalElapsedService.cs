/*
 * Runs registered callbacks at fixed intervals given in seconds. A one-shot timer is re-armed
 * after each tick so that it fires just after each whole second of the current UTC time. On every
 * tick, the due registrations are taken from the front of a list kept sorted by NextIntervalTime
 * and rescheduled from the tick time, and their handlers are queued on the thread pool outside the
 * lock. Initialize attaches the tick handler and Activate starts the timer; Deactivate stops it,
 * and Exit disposes it and sets it to null, which the tick and restart paths check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Timers;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.threads;
using welvanix.core.framework.interfaces.timer;
using welvanix.core.framework.services.threads;

namespace welvanix.core.framework.services.timer
{
   /// <summary>
   /// One registration: its handler, its interval and its next due time. The handler receives the
   /// previous run's time and the current one; on the first run the previous time is
   /// DateTime.MinValue.
   /// </summary>
   public sealed class RegisteredInterval
   {
      private readonly Action<DateTime, DateTime> intervalElapsedHandler;
      private readonly int intervalSeconds;
      private readonly object access = new object();
      private DateTime lastIntervalTime = DateTime.MinValue;

      public RegisteredInterval( DateTime now, int intervalSeconds, Action<DateTime, DateTime> intervalElapsedHandler )
      {
         this.intervalSeconds = intervalSeconds;
         this.intervalElapsedHandler = intervalElapsedHandler;
         // The first run is due one full interval after registration; an interval of 0 or less
         // makes the registration due on every tick.
         NextIntervalTime = now.AddSeconds( this.intervalSeconds );
      }

      public DateTime NextIntervalTime { get; private set; }

      public DateTime CalculateNextIntervalTime( DateTime now )
      {
         // Counts from the actual tick time rather than the old due time, so any lateness carries
         // over: due at 10 s and ticked at 10.4 s, the next run is due at 20.4 s.
         NextIntervalTime = now.AddSeconds( intervalSeconds );
         return NextIntervalTime;
      }

      public void ExecuteHandler( DateTime now )
      {
         // If the previous run of this handler is still going, this run is skipped rather than
         // queued.
         if ( !Monitor.TryEnter( access ) )
            return;
         try
         {
            intervalElapsedHandler( lastIntervalTime, now );
         }
         finally
         {
            // Runs even when the handler throws, so the next run still receives this time as its
            // previous time.
            lastIntervalTime = now;
            Monitor.Exit( access );
         }
      }
   }

   public sealed class IntervalElapsedService : Service, IIntervalElapsed
   {
      private readonly object access = new object();
      private readonly List<RegisteredInterval> nextIntervals = new List<RegisteredInterval>();
      private readonly Dictionary<int, RegisteredInterval> registeredIntervals = new Dictionary<int, RegisteredInterval>();
      private readonly object timerAccess = new object();
      private int nextRegisteredIntervalId;
      [InjectedService( RunLevel.Load )] private IThreadPool threadPool;
      [InjectedService( RunLevel.Load )] private ICurrentTime currentTime;
      private System.Timers.Timer timer = new System.Timers.Timer();

      public int RegisterIntervalElapsedHandler( int intervalSeconds, Action<DateTime, DateTime> intervalElapsedHandler )
      {
         // Ids start at 1 and are taken outside the lock, since Interlocked already makes them
         // unique.
         var handlerId = Interlocked.Increment( ref nextRegisteredIntervalId );
         lock ( access )
         {
            var registeredInterval = new RegisteredInterval( currentTime.GetCurrentUtcTime(), intervalSeconds, intervalElapsedHandler );
            registeredIntervals[handlerId] = registeredInterval;
            nextIntervals.Add( registeredInterval );
            // The sort keeps the due order that the tick relies on.
            nextIntervals.Sort( ( ri1, ri2 ) => ri1.NextIntervalTime.CompareTo( ri2.NextIntervalTime ) );
         }

         return handlerId;
      }

      public void UnregisterIntervalElapsedHandler( int handlerId )
      {
         lock ( access )
         {
            if ( registeredIntervals.TryGetValue( handlerId, out var intervalElapsed ) )
            {
               registeredIntervals.Remove( handlerId );
               nextIntervals.Remove( intervalElapsed );
            }
         }
      }

      protected override void Initialize()
      {
         base.Initialize();
         lock ( timerAccess )
         {
            // With AutoReset off, each start gives a single tick; startTimer re-arms the timer at
            // the end of onTimerElapsed.
            this.timer.AutoReset = false;
            this.timer.Elapsed += onTimerElapsed;
         }
      }

      private void onTimerElapsed( object sender, ElapsedEventArgs elapsedEventArgs )
      {
         lock ( timerAccess )
         {
            // A null timer means Exit has run.
            if ( this.timer == null )
               return;
            this.timer.Stop();
         }

         var now = currentTime.GetCurrentUtcTime();
         RegisteredInterval[] allIntervalsToBeNotified;
         lock ( access )
         {
            // Because the list is sorted, the due registrations form its prefix, and TakeWhile
            // stops at the first one not yet due. RemoveRange then drops exactly that prefix
            // before the same items are re-added with their new times.
            allIntervalsToBeNotified = nextIntervals.TakeWhile( ri => now >= ri.NextIntervalTime ).ToArray();
            if ( allIntervalsToBeNotified.Length > 0 )
            {
               nextIntervals.RemoveRange( 0, allIntervalsToBeNotified.Length );
               foreach ( var elapsed in allIntervalsToBeNotified )
                  elapsed.CalculateNextIntervalTime( now );

               nextIntervals.AddRange( allIntervalsToBeNotified );
               nextIntervals.Sort( ( ri1, ri2 ) => ri1.NextIntervalTime.CompareTo( ri2.NextIntervalTime ) );
            }
         }

         // Handlers run on the thread pool after the lock is released, so a slow handler delays
         // neither this tick nor registration.
         foreach ( var nextInterval in allIntervalsToBeNotified )
            threadPool.QueueUserWorkItem( ( DateTime t ) => { nextInterval.ExecuteHandler( t ); },
                                          now, ThreadPoolService.Priority.Normal );

         startTimer( now );
      }

      protected override void Activate()
      {
         base.Activate();
         startTimer( currentTime.GetCurrentUtcTime() );
      }

      private void startTimer( DateTime currentUtcTime )
      {
         lock ( timerAccess )
            if ( this.timer != null )
            {
               // Aims at the next whole second: at .250 the wait is 750 ms. Below 100 ms a further
               // second is added, so at .950 the wait is 1050 ms. The value always lies between
               // 100 and 1099 ms.
               this.timer.Interval = 1000 - currentUtcTime.Millisecond;
               if ( this.timer.Interval < 100 )
                  this.timer.Interval += 1000;
               this.timer.Start();
            }
      }

      protected override void Deactivate()
      {
         base.Deactivate();
         // The null check covers a Deactivate that comes after Exit.
         lock ( timerAccess )
            this.timer?.Stop();
      }

      protected override void Exit()
      {
         lock ( timerAccess )
         {
            this.timer?.Dispose();
            this.timer = null;
         }

         base.Exit();
      }
   }
}
