/*
 * Creates and starts threads, exposes a Threads array of ThreadData and renames the current
 * thread. Every create and start method defaults background to false, priority to Normal and name
 * to null. Only StartThread takes a systemContext flag, false by default, and only
 * StartParameterizedThread takes the parameter value, typed by T.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.data.threads;
using welvanix.core.framework.interfaces.services;
using System;
using System.Threading;

namespace welvanix.core.framework.interfaces.threads
{
   [SuppressTracing]
   public interface IThreadCreator : IFeature
   {
      ThreadData[] Threads { get; }

      void SetCurrentThreadName(string newName);
      Thread CreateThread(Action action, bool background = false, ThreadPriority priority = ThreadPriority.Normal, string name = null);

      Thread StartThread(Action action, bool background = false, ThreadPriority priority = ThreadPriority.Normal, bool systemContext = false, string name = null);

      Thread CreateParameterizedThread<T>(Action<T> action, bool background = false, ThreadPriority priority = ThreadPriority.Normal, string name = null);

      Thread StartParameterizedThread<T>(Action<T> action, T parameter, bool background = false, ThreadPriority priority = ThreadPriority.Normal, string name = null);
   }
}
