/*
 * Queues work items and runs parallel loops, with settable maximum thread count and idle timeout
 * and a list of load state strings. QueueUserWorkItem takes an optional state at Normal priority
 * by default; ForEach takes an item action with a shared parameter, defaulting to ForEachShared
 * priority and maxThreads 0.
 */
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services.threads;
using System;
using System.Collections.Generic;

namespace welvanix.core.framework.interfaces.threads
{
   public interface IThreadPool : IFeature
   {
      int MaxThreadCount { get; set; }
      int MaxIdleTimeOut { get; set; }
      IEnumerable<string> LoadStates { get; }

      void QueueUserWorkItem<TData>(Action<TData> action, TData state = default, ThreadPoolService.Priority priority = ThreadPoolService.Priority.Normal);

      void ForEach<TItems, TParameter>(IEnumerable<TItems> items, Action<TItems, TParameter> action, TParameter parameter = default, ThreadPoolService.Priority priority = ThreadPoolService.Priority.ForEachShared, int maxThreads = 0);
   }
}
